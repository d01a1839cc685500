/*
 * Stores string values in the macOS keychain by running the security command-line tool as a child
 * process, with one generic-password record per key under a fixed service name. A JSON array of
 * the keys written is kept in a reserved record, and Clear walks that array to delete each value.
 * Every public method takes the same lock, so a value write and the index update after it are
 * never interleaved with another caller of this instance.
 */
using System.Diagnostics;
using System.Text.Json;
using Melreto.Studio.Security;

namespace Melreto.Studio.Platforms.MacCatalyst.Services;

internal sealed class MacKeychainEncryptedStorage : IEncryptedStorage
{
    /// <summary>
    /// Reserved account name for the key index; AddIndexedKey and RemoveIndexedKey skip it so the
    /// index never lists itself.
    /// </summary>
    private const string IndexKey = "__melreto_studio_keys";
    private const string SecurityToolPath = "/usr/bin/security";
    private const string Service = "Melreto.Studio";

    /// <summary>
    /// A set is a value write followed by a read-modify-write of the index, and two unguarded sets
    /// could each drop the other's key.
    /// </summary>
    private readonly Lock gate = new();
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// A blank key reads as absent here, while Set rejects it.
    /// </summary>
    public string? Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        lock (gate)
        {
            return GetValue(key);
        }
    }

    public void Set(string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(key));
        }

        lock (gate)
        {
            // A null value deletes, so Set(key, null) acts like Remove.
            if (value is null)
            {
                RemoveValue(key);
                RemoveIndexedKey(key);
                return;
            }

            // The value is written before the index, so if this write throws, the index is left
            // unchanged.
            SetValue(key, value);
            AddIndexedKey(key);
        }
    }

    public void Remove(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        lock (gate)
        {
            RemoveValue(key);
            RemoveIndexedKey(key);
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            foreach (var key in ReadIndexedKeys())
            {
                RemoveValue(key);
            }

            // Deleting the index record makes a later ReadIndexedKeys return an empty list.
            RemoveValue(IndexKey);
        }
    }

    private string? GetValue(string key)
    {
        var result = RunSecurity(null, "find-generic-password", "-s", Service, "-a", key, "-w");
        // Any nonzero exit, such as a missing record, yields null.
        return result.ExitCode == 0 ? SecurityToolPasswordOutputDecoder.Decode(result.StandardOutput) : null;
    }

    private void SetValue(string key, string value)
    {
        // A bare -w as the last option makes the tool prompt for the password and its retype, so
        // the value goes through standard input and never shows in the process's command line.
        var result = RunSecurity(
            value + "\n" + value + "\n",
            "add-generic-password",
            "-U",
            "-s",
            Service,
            "-a",
            key,
            "-w");

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("Error adding keychain record: " + CreateErrorMessage(result));
        }
    }

    private static void RemoveValue(string key)
    {
        // The exit code is ignored, so deleting a missing record is not an error.
        _ = RunSecurity(
            null,
            "delete-generic-password",
            "-s",
            Service,
            "-a",
            key);
    }

    private List<string> ReadIndexedKeys()
    {
        var rawKeys = GetValue(IndexKey);
        // An absent, blank or unparseable index yields an empty list, and the next add rewrites
        // the index from it.
        if (string.IsNullOrWhiteSpace(rawKeys))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(rawKeys, jsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void AddIndexedKey(string key)
    {
        if (string.Equals(key, IndexKey, StringComparison.Ordinal))
        {
            return;
        }

        var keys = ReadIndexedKeys();
        if (keys.Contains(key, StringComparer.Ordinal))
        {
            return;
        }

        keys.Add(key);
        WriteIndexedKeys(keys);
    }

    private void RemoveIndexedKey(string key)
    {
        if (string.Equals(key, IndexKey, StringComparison.Ordinal))
        {
            return;
        }

        var keys = ReadIndexedKeys();
        // Remove drops only the first match, which is enough because every write goes through
        // Distinct.
        if (!keys.Remove(key))
        {
            return;
        }

        WriteIndexedKeys(keys);
    }

    private void WriteIndexedKeys(IEnumerable<string> keys)
    {
        // The result depends only on the set of keys, e.g. ["b","a","b"] becomes ["a","b"].
        var normalizedKeys = keys
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToList();

        SetValue(IndexKey, JsonSerializer.Serialize(normalizedKeys, jsonOptions));
    }

    private static SecurityCommandResult RunSecurity(string? standardInput, params string[] arguments)
    {
        // Redirection requires UseShellExecute false, and stdin is redirected only when there is
        // input to send.
        var startInfo = new ProcessStartInfo(SecurityToolPath)
        {
            RedirectStandardError = true,
            RedirectStandardInput = standardInput is not null,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };

        // ArgumentList passes each argument as its own entry without quoting, so a key containing
        // spaces stays one argument.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Unable to start the macOS security tool.");
        if (standardInput is not null)
        {
            process.StandardInput.Write(standardInput);
            // Closing stdin ends the input, so the tool stops waiting for more.
            process.StandardInput.Close();
        }

        var standardOutput = process.StandardOutput.ReadToEnd();
        var standardError = process.StandardError.ReadToEnd();
        process.WaitForExit();

        return new SecurityCommandResult(process.ExitCode, standardOutput, standardError);
    }

    private static string CreateErrorMessage(SecurityCommandResult result)
    {
        // The tool's stderr text is preferred, with the exit code as the fallback.
        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            return result.StandardError.Trim();
        }

        return $"security exited with code {result.ExitCode}.";
    }

    private sealed record SecurityCommandResult(int ExitCode, string StandardOutput, string StandardError);
}
