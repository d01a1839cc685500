/*
 * Gives parameterless-constructor factory methods for the two top-level pages, built once and
 * exposed as a read-only table.
 */
using System;
using System.Collections.Generic;
using Melreto.Studio.Pages;

namespace Melreto.Studio.Mvvm
{
    internal static class StudioViewBuilder
    {
        public static IReadOnlyDictionary<Type, Func<object>> FactoryMethods { get; } =
            new Dictionary<Type, Func<object>>()
            .RegisterDefaultViewBuilder<WorkspacePage>()
            .RegisterDefaultViewBuilder<AppInstallInfoPage>();
    }
}
