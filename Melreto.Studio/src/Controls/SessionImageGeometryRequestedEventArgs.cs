/*
 * Carries one committed geometry annotation on a session image as read-only values: the frame it
 * belongs to, an optional capture time, the geometry kind, its position and an optional size.
 */
using System;

namespace Melreto.Studio.Controls
{
    /// <summary>
    /// Event payload raised when the user commits a geometry annotation on a session image.
    /// </summary>
    internal sealed class SessionImageGeometryRequestedEventArgs : EventArgs
    {
        public SessionImageGeometryRequestedEventArgs(
            string frameId,
            DateTimeOffset? capturedAtUtc,
            SessionAnnotationGeometryKind kind,
            double x,
            double y,
            double? width = null,
            double? height = null)
        {
            // Rejects null, empty or whitespace-only ids before trimming, so the stored FrameId is
            // never blank.
            ArgumentException.ThrowIfNullOrWhiteSpace(frameId);

            // Surrounding whitespace is dropped, so " f1 " is stored as "f1".
            FrameId = frameId.Trim();
            CapturedAtUtc = capturedAtUtc;
            Kind = kind;
            X = x;
            Y = y;
            // Width and Height default to null and are stored as given. Nothing checks that they
            // are positive or that both are set together.
            Width = width;
            Height = height;
        }

        public string FrameId { get; }

        public DateTimeOffset? CapturedAtUtc { get; }

        public SessionAnnotationGeometryKind Kind { get; }

        public double X { get; }

        public double Y { get; }

        public double? Width { get; }

        public double? Height { get; }
    }
}
