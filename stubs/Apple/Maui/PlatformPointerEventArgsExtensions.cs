// Stands in for the iOS-only members of MAUI's PlatformPointerEventArgs (C# 14 extension members).
using UIKit;

namespace Microsoft.Maui.Controls;

public static class PlatformPointerEventArgsExtensions
{
    extension(PlatformPointerEventArgs args)
    {
        /// <summary>No pointer device feeds MAUI's pointer events here, so no event carries a recognizer.</summary>
        public UIGestureRecognizer? GestureRecognizer => null;
    }
}
