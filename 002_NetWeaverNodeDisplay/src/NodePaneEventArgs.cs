using System;

namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Event data naming one node by numeric Id and display Name, without a viewer id. Both
    /// properties stay settable after construction, so a handler can change what later handlers
    /// see.
    /// </summary>
    public class NodeViewEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs an instance of NodeViewEventArgs.
        /// </summary>
        /// <param name="intValue"></param>
        /// <param name="strValue"></param>
        public NodeViewEventArgs(int intValue, string strValue)
        {
            Id = intValue;
            Name = strValue;
        }
        /// <summary>
        /// Id field.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name field.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Same Id and Name as NodeViewEventArgs plus NodeViewerId, so handlers can tell which viewer
    /// raised the selection.
    /// </summary>
    public class NodeSelectionEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs an instance of NodeSelectionEventArgs.
        /// </summary>
        /// <param name="nodeViewerId"></param>
        /// <param name="intValue"></param>
        /// <param name="strValue"></param>
        public NodeSelectionEventArgs(int nodeViewerId, int intValue, string strValue)
        {
            // The constructor takes the viewer id first but the properties are assigned in a
            // different order; callers must pass nodeViewerId, then Id, then Name.
            Id = intValue;
            Name = strValue;
            NodeViewerId = nodeViewerId;
        }
        /// <summary>
        /// Id field.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name field.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// NodeViewerId field.
        /// </summary>
        public int NodeViewerId { get; set; }
    }

    /// <summary>
    /// PaneId
    /// </summary>
    public class NodePaneEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs an instance of NodePaneEventArgs.
        /// </summary>
        /// <param name="nodeViewerId"></param>
        /// <param name="intValue"></param>
        /// <param name="strValue"></param>
        public NodePaneEventArgs(int nodeViewerId, int intValue, string strValue)
        {
            // Parameter order matches NodeSelectionEventArgs: viewer id first, then Id, then Name.
            Id = intValue;
            Name = strValue;
            NodeViewerId = nodeViewerId;
        }
        /// <summary>
        /// Id field.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Name field.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// NodeViewerId field.
        /// </summary>
        public int NodeViewerId { get; set; }
    }
}
