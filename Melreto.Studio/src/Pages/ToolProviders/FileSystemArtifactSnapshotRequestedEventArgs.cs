/*
 * Event data that passes one file system entry view model to handlers of a snapshot request.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.ToolProviders;

internal sealed class FileSystemArtifactSnapshotRequestedEventArgs : EventArgs {
   public FileSystemArtifactSnapshotRequestedEventArgs(FileSystemEntryViewModel entry) {
      Entry = entry;
   }

   /// <summary>
   /// Set only by the constructor, so every handler sees the same entry.
   /// </summary>
   public FileSystemEntryViewModel Entry { get; }
}
