/*
 * Returns provider item view models for a given set of available tool ids.
 */
using System.Collections.Generic;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Features.Tools;

internal interface IToolProviderRepository
{
    IReadOnlyList<ToolProviderItemViewModel> GetProviders(
        IReadOnlySet<string> availableToolIds);
}
