/*
 * Names the five feature tabs, Apps, Dashboard, Tools, Profile and Settings; Apps is value zero.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Melreto.SimCtl;
using Melreto.Adb;
using Melreto.Host;
using Melreto.Studio.Services;
using Melreto.Studio.Utilities;

namespace Melreto.Studio.ViewModels;

internal enum FeatureTab
{
    Apps,
    Dashboard,
    Tools,
    Profile,
    Settings
}
