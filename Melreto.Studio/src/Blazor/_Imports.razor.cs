/*
 * Declares the _Imports class in the Melreto.Studio.Blazor namespace, along with using directives
 * for system, ASP.NET Core component, dependency injection, JS interop, MAUI and SkiaSharp
 * namespaces. The directives sit inside the namespace block, so they apply only to code within
 * that block in this file. Each one uses the global:: prefix, so names resolve from the root
 * namespace and cannot be shadowed by a nested namespace of the same name under Melreto.Studio.
 * The class holds no state, and its one method has an empty body.
 */
#pragma warning disable IL3000,IL3003,CA1018,CA1050,ASP0014,BL0007,BL0005,BL0006,CA2007,CA1849,CA1816,CA1050,CA1822,MA0009,MA0069,CS0419,CS1591,CS8019,CS1587,CS8981
#pragma warning restore IL3000,IL3003,CA1018,CA1050,ASP0014,BL0007,BL0005,BL0006,CA2007,CA1849,CA1816,CA1050,CA1822,MA0009,MA0069,CS0419,CS1591,CS8019,CS1587,CS8981
namespace Melreto.Studio.Blazor{
    using global::System;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections;
    using global::System.Collections.ObjectModel;
    using global::System.Collections.Specialized;
    using global::System.ComponentModel;
    using global::System.ComponentModel.DataAnnotations;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Drawing;
    using global::System.Dynamic;
    using global::System.IO;
    using global::System.IO.Pipelines;
    using global::System.Linq.Expressions;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Net;
    using global::System.Numerics;
    using global::System.Reflection.Metadata;
    using global::System.Reflection.PortableExecutable;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Globalization;
    using global::System.Security.Claims;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json;
    using global::System.Text;
    using global::System.Threading.Channels;
    using global::System.Threading.Tasks;
    using global::System.Threading;
    using global::System;
    using global::Microsoft.AspNetCore.Components.Authorization;
    using global::Microsoft.AspNetCore.Components.Forms;
    using global::Microsoft.AspNetCore.Components.Routing;
    using global::Microsoft.AspNetCore.Components.Web;
    using global::Microsoft.AspNetCore.Components.WebView.Maui;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.Extensions.FileProviders;
    using global::Microsoft.Extensions.Logging;
    using global::Microsoft.JSInterop;
    using global::System.Net.Http.Json;
    using global::Microsoft.AspNetCore.Authorization;
    using global::Microsoft.AspNetCore.Components.RenderTree;
    using global::Microsoft.AspNetCore.Components.Sections;
    using global::Melreto.Studio;
    using global::Melreto.Studio.Blazor;
    using global::Microsoft.Maui;
    using global::Microsoft.Maui.ApplicationModel;
    using global::Microsoft.Maui.Controls;
    using global::Microsoft.Maui.Controls.Shapes;
    using global::Microsoft.Maui.Graphics;
    using global::Microsoft.Maui.Layouts;
    using global::SkiaSharp.Views.Maui.Controls;

    /// <summary>
    /// Public, non-static class with no fields or constructors of its own, so it can be created
    /// through the default constructor and shares no state with other code.
    /// </summary>
    public class _Imports
    {
        /// <summary>
        /// Protected, so only _Imports and its subclasses can call it; the empty body returns at
        /// once and has no effect however often or in whatever order it is called.
        /// </summary>
        protected void Execute()
        {
        }
    }
}
