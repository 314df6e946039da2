/*
 * Event-argument payloads for node view events. Three carry a node's integer Id and Name, two of
 * those also carry the NodeViewerId of the viewer raising them, and one carries a string-to-string
 * Info dictionary. All derive from EventArgs, so they work with EventHandler<T>.
 */
using System;
using System.Collections.Generic;

namespace NetWeaverNodeDisplay;

public class NodeViewEventArgs : EventArgs
{
	public NodeViewEventArgs(int intValue, string strValue)
	{
		Id = intValue;
		Name = strValue;
	}

	public int Id { get; set; }

	public string Name { get; set; }
}

public class NodeInspectedEventArgs : EventArgs
{
	public NodeInspectedEventArgs(Dictionary<string, string> info)
	{
		Info = info;
	}

	public Dictionary<string, string> Info { get; }
}

public class NodeSelectionEventArgs : EventArgs
{
	/// <summary>
	/// The viewer id comes first here, ahead of the node id and name.
	/// </summary>
	public NodeSelectionEventArgs(int nodeViewerId, int intValue, string strValue)
	{
		Id = intValue;
		Name = strValue;
		NodeViewerId = nodeViewerId;
	}

	public int Id { get; set; }

	public string Name { get; set; }

	public int NodeViewerId { get; set; }
}

public class NodePaneEventArgs : EventArgs
{
	public NodePaneEventArgs(int nodeViewerId, int intValue, string strValue)
	{
		Id = intValue;
		Name = strValue;
		NodeViewerId = nodeViewerId;
	}

	public int Id { get; set; }

	public string Name { get; set; }

	public int NodeViewerId { get; set; }
}
