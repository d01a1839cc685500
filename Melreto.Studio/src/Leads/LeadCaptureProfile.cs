using System.Text.Json.Serialization;
using Melreto.Studio.Security;

namespace Melreto.Studio.Leads;

/// <summary>
/// Who registered the Studio: name, company and e-mail, and when they were given.
/// </summary>
public sealed record LeadCaptureProfile(string FullName, string Company, string Email, DateTimeOffset CapturedAtUtc)
{
    [JsonIgnore]
    public bool IsComplete => !string.IsNullOrWhiteSpace(FullName) && !string.IsNullOrWhiteSpace(Company) && !string.IsNullOrWhiteSpace(Email);
}

public interface ILeadCaptureStore
{
    LeadCaptureProfile? Current { get; }

    void Save(LeadCaptureProfile profile);

    void Clear();
}

public sealed class EncryptedLeadCaptureStore(IEncryptedStorage storage)
    : EncryptedRecordStore<LeadCaptureProfile>(storage, "melreto.studio.leads.profile"), ILeadCaptureStore;
