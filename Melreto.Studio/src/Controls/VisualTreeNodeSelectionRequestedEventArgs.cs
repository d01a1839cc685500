/*
 * Two event payloads carry visual tree nodes: a selection request holds a required node list with
 * chooser and context-action flags, and a hover change holds one node that may be null.
 */
using System;
using System.Collections.Generic;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed class VisualTreeNodeSelectionRequestedEventArgs : EventArgs
{
	public VisualTreeNodeSelectionRequestedEventArgs(
		IReadOnlyList<VisualTreeNodeViewModel> nodes,
		bool showChooser,
		bool showContextActions = false)
	{
		// A null list throws here, so handlers can read Nodes without a null check; an empty list
		// is still accepted.
		Nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));
		ShowChooser = showChooser;
		ShowContextActions = showContextActions;
	}

	public IReadOnlyList<VisualTreeNodeViewModel> Nodes { get; }

	public bool ShowChooser { get; }

	public bool ShowContextActions { get; }
}

internal sealed class VisualTreeNodeHoverChangedEventArgs : EventArgs
{
	public VisualTreeNodeHoverChangedEventArgs(VisualTreeNodeViewModel? node)
	{
		Node = node;
	}

	public VisualTreeNodeViewModel? Node { get; }
}
