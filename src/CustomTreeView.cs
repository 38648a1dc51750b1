/*
 * Extends the WinForms tree view with a multi-selection it keeps by hand, renaming of node labels
 * through the item stored in each node's tag, and handling of the Enter and F2 keys.
 * OnBeforeSelect records the anchor and clicked nodes or undoes a Ctrl-click. OnAfterSelect then
 * rebuilds m_SelectedNodes for a Ctrl, Shift or plain selection, and the selected look is drawn by
 * setting each node's colors, which the focus messages in WndProc swap. A rename first passes the
 * BeforeLabelEdit check on the tag. LabelEditWindowHook then subclasses the native edit box so
 * Enter and Escape end the edit, and AfterLabelEdit writes the trimmed label into the tag's Name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Automation.Internal;
using System.ComponentModel;

namespace torneTec.BusNavigator.BusNavigatorControl
{
    /// <summary>
    /// This is custom tree view which handles some basic functionality. (For eg. editing of names etc.)
    /// </summary>
    internal class CustomTreeView : System.Windows.Forms.TreeView
    {
        /// <summary>
        /// Subclasses the native label edit box so that Enter commits and Escape cancels the edit.
        /// It is attached in OnBeforeLabelEdit and detaches itself after either key. It uses
        /// WM_GETDLGCODE, WM_KEYDOWN, VK_RETURN, ENTER_KEYDOWN and SendMessage from the enclosing
        /// class.
        /// </summary>
        private class LabelEditWindowHook : System.Windows.Forms.NativeWindow
        {
            private const int TV_FIRST = 0x1100;
            /// <summary>
            /// Per Win32, the wParam of this message is the cancel flag: zero keeps the typed text
            /// and nonzero discards it.
            /// </summary>
            private const int TVM_ENDEDITLABELNOW = (TV_FIRST + 22);
            private const int DLGC_WANTALLKEYS = 0x0004;
            private const int VK_ESCAPE = 0x1B;

            // ESCAPE KEY Down
            private const int ESCAPE_KEYDOWN = 0x10001;
            /// <summary>
            /// Handle of the owning tree view, set right after AssignHandle. The end-edit messages
            /// are sent to this handle because the tree view ends a label edit, not the edit box.
            /// </summary>
            private IntPtr parentHandle = IntPtr.Zero;

            public IntPtr ParentHandle
            {
                get
                {
                    return parentHandle;
                }
                set
                {
                    parentHandle = value;
                }
            }

            protected override void WndProc(ref Message m)
            {
                // Answering DLGC_WANTALLKEYS makes the edit box receive Enter and Escape as key
                // messages, so a hosting form does not take them as its accept or cancel keys.
                if (m.Msg == WM_GETDLGCODE)
                {
                    m.Result = (IntPtr)DLGC_WANTALLKEYS;
                    return;
                }

                // A key matches either by its virtual key in wParam or by the whole lParam being
                // equal to the stored key-down value.
                if (m.Msg == WM_KEYDOWN && (((int)m.WParam == VK_RETURN) || ((int)m.LParam == ENTER_KEYDOWN)))
                {
                    // send a TVM_ENDEDITLABELNOW to commit label edit
                    SendMessage(parentHandle, TVM_ENDEDITLABELNOW, IntPtr.Zero, IntPtr.Zero);
                    // Detaching leaves the single hook free for the next edit box. The message is
                    // not passed on, so the edit box itself never handles this key.
                    this.ReleaseHandle();
                    return;
                }

                // Handled like Enter, except that wParam is 1, so the tree view drops the typed
                // text and the label stays unchanged.
                if (m.Msg == WM_KEYDOWN && (((int)m.WParam == VK_ESCAPE) || ((int)m.LParam == ESCAPE_KEYDOWN)))
                {
                    // send a TVM_ENDEDITLABELNOW to cancel label edit
                    SendMessage(parentHandle, TVM_ENDEDITLABELNOW, new IntPtr(1), IntPtr.Zero);
                    this.ReleaseHandle();
                    return;
                }
                base.WndProc(ref m);
            }

        }

        #region Member variables and Fields
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;

        // WM_GETDLGCODE Message
        private const int WM_GETDLGCODE = 0x87;

        // virtual keycode for ENTER key
        private const int VK_RETURN = 0x0D;

        // Key0Code for F2 Key to initiate edit
        private const int VK_F2 = 0x71;

        // TVM_GETEDITCONTROL Message
        private const int TVM_GETEDITCONTROL = 0x1100 + 15;

        // ENTER KEY Down
        private const long ENTER_KEYDOWN = 0x1c0001;
        #endregion

        /// <summary>
        /// Node recorded in the latest OnBeforeSelect; it ends the walk when a Shift range is
        /// collected.
        /// </summary>
        protected System.Windows.Forms.TreeNode m_LastNode;
        /// <summary>
        /// Anchor of a Shift range. It is set in OnBeforeSelect for any selection not made with
        /// Shift alone, and it is reset when a Shift-click cannot form a range.
        /// </summary>
        protected System.Windows.Forms.TreeNode m_FirstNode;
        /// <summary>
        /// Set by OnMouseClick for the left button and cleared at the end of every OnAfterSelect.
        /// It lets a plain selection of an already selected node collapse the multi-selection.
        /// </summary>
        private bool IsLeftClicked;
        /// <summary>
        /// A single hook instance is reused for every edit; OnBeforeLabelEdit moves it to each new
        /// edit box.
        /// </summary>
        private LabelEditWindowHook m_Hook = new LabelEditWindowHook();
        /// <summary>
        /// Nodes drawn as selected, in the order they were added. Index 0 is the reference for the
        /// message-type check in OnAfterSelect and for the colors in RemovePaintFromNodes.
        /// </summary>
        private List<TreeNode> m_SelectedNodes = new List<TreeNode>();

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        #region Events
        /// <summary>
        /// Raised from WndProc whenever an Enter key message reaches the tree view, with a null
        /// sender and EventArgs.Empty.
        /// </summary>
        public event EventHandler EnterKeyPressEvent;
        #endregion

        #region Construction and Destruction

        public CustomTreeView()
        {
            InitializeComponent();
        }

        #endregion

        private const int WM_SETFOCUS = 0x7;
        private const int WM_KILLFOCUS = 0x8;

        #region Interface implementation
        /// <summary>
        /// Returns the list itself, not a copy, so callers see later changes, and any change they
        /// make affects what gets painted.
        /// </summary>
        public List<TreeNode> SelectedNodes
        {
            get { return m_SelectedNodes; }
        }

        protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
        {
            base.OnBeforeSelect(e);

            // Equality with Keys.Control means Ctrl alone is down. Ctrl+Shift counts as neither,
            // so it takes the plain-selection path here and in OnAfterSelect.
            bool isControl = (Control.ModifierKeys == Keys.Control);
            bool isShift = (Control.ModifierKeys == Keys.Shift);

            // A Ctrl-click on a node that is already selected toggles it off. Cancelling the
            // native selection change means AfterSelect is not raised for this click.
            if (isControl && m_SelectedNodes.Contains(e.Node))
            {
                e.Cancel = true;
                // Colors are reset before the Remove call so that the dropped node also loses its
                // highlight.
                RemovePaintFromNodes();
                m_SelectedNodes.Remove(e.Node);
                PaintSelectedNodes();
                IsLeftClicked = false;

            }
            else
            {
                m_LastNode = e.Node;
                // Without Shift the clicked node becomes the range anchor. With Shift the old
                // anchor is kept so OnAfterSelect can walk from it.
                if (!isShift)
                    m_FirstNode = e.Node;
            }
        }

        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            base.OnAfterSelect(e);

            bool isControl = (Control.ModifierKeys == Keys.Control);
            bool isShift = (Control.ModifierKeys == Keys.Shift);

            // The selection only grows while it holds message nodes. A message added to a list led
            // by a message is appended; in any other case the selection restarts with just the
            // clicked node.
            if (isControl)
            {
                if (!m_SelectedNodes.Contains(e.Node))
                {
                    if (m_SelectedNodes.Count == 0)
                    {
                        m_SelectedNodes.Add(e.Node);
                    }
                    else if ((m_SelectedNodes[0].Tag as IBnMessage) != null)
                    {
                        if ((e.Node.Tag as IBnMessage) != null)
                        {
                            m_SelectedNodes.Add(e.Node);
                        }
                        else
                        {
                            AddSelectedNodeIfControlPressed(e.Node);
                        }
                    }
                    else
                    {
                        AddSelectedNodeIfControlPressed(e.Node);
                    }
                }
                else
                {
                    // Reached when a node already in the list is selected again with Ctrl; it is
                    // unpainted and dropped.
                    RemovePaintFromNodes();
                    m_SelectedNodes.Remove(e.Node);
                }
                PaintSelectedNodes();
            }
            else if (isShift)
            {
                TreeNode startNode = m_FirstNode;
                TreeNode lastNode = e.Node;

                // A range is built only between siblings (same parent and level) and only when the
                // clicked node is a message. Otherwise the click selects that node alone and makes
                // it the new anchor.
                if (m_FirstNode != null && e.Node.Parent == m_FirstNode.Parent && e.Node.Level == m_FirstNode.Level)
                {
                    if (e.Node.Tag as IBnMessage != null)
                    {
                        bool CollectNodesFromTop = false;
                        bool CollectNodesFromBottom = false;

                        // Example: with the anchor at index 2 and the clicked node at index 5, the
                        // walk goes forward through NextNode and collects 2, 3 and 4, and
                        // m_LastNode adds 5 afterwards. With equal indices the anchor is the
                        // clicked node, so the loop does not run.
                        if (m_FirstNode.Index < lastNode.Index)
                        {
                            CollectNodesFromTop = true;
                        }
                        else if (m_FirstNode.Index > lastNode.Index)
                        {
                            CollectNodesFromBottom = true;
                        }

                        // The old selection is unpainted and cleared before the range is
                        // collected, so the range replaces it instead of adding to it.
                        TreeNode currentNode = m_FirstNode;
                        RemovePaintFromNodes();
                        m_SelectedNodes.Clear();
                        //this case is where we pass the second node aswell because we don't want to miss that node.
                        while (currentNode != m_LastNode)
                        {
                            if (!m_SelectedNodes.Contains(currentNode))
                            {
                                m_SelectedNodes.Add(currentNode);
                            }
                            try
                            {
                                if (CollectNodesFromTop)
                                {
                                    currentNode = currentNode.NextNode;
                                }
                                else if (CollectNodesFromBottom)
                                {

                                    currentNode = currentNode.PrevNode;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorHandler.SetStackTraceMessage("Error in selection os a tree node. " + ex.Message);
                            }
                        }
                        // The walk stops on m_LastNode without adding it, so the clicked node is
                        // appended here.
                        m_SelectedNodes.Add(m_LastNode);
                    }
                    else
                    {
                        AddSelectedNodeIfShiftPressed(e.Node);
                    }
                }
                else
                {
                    AddSelectedNodeIfShiftPressed(e.Node);
                }
                PaintSelectedNodes();
            }
            else
            {
                // A plain selection replaces the list unless the node is already in it and no left
                // click came before, in which case the existing multi-selection is kept. This path
                // does not paint the new node.
                if (!m_SelectedNodes.Contains(e.Node) || IsLeftClicked)
                {
                    if (m_SelectedNodes != null && m_SelectedNodes.Count > 0)
                    {
                        RemovePaintFromNodes();
                        m_SelectedNodes.Clear();
                    }
                    m_SelectedNodes.Add(e.Node);
                }
            }
            // Cleared after every selection, so one left click counts for one selection only.
            IsLeftClicked = false;
        }

        /// <summary>
        /// Replaces the whole selection with the given node after unpainting the old nodes. Both
        /// the Ctrl and the Shift paths use it.
        /// </summary>
        private void AddSelectedNodeIfControlPressed(TreeNode node)
        {
            RemovePaintFromNodes();
            m_SelectedNodes.Clear();
            m_SelectedNodes.Add(node);
        }

        /// <summary>
        /// Also makes the node the anchor for the next Shift-click.
        /// </summary>
        private void AddSelectedNodeIfShiftPressed(TreeNode node)
        {
            AddSelectedNodeIfControlPressed(node);
            m_FirstNode = node;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // This case is only for calculating shift click for UI
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                IsLeftClicked = true;
            }
            else
            {
                IsLeftClicked = false;
            }
        }

        /// <summary>
        /// Shows the selection through node colors, since the native tree view marks only one node
        /// as selected.
        /// </summary>
        protected void PaintSelectedNodes()
        {
            foreach (System.Windows.Forms.TreeNode node in m_SelectedNodes)
            {
                node.BackColor = System.Drawing.SystemColors.Highlight;
                node.ForeColor = System.Drawing.SystemColors.HighlightText;
            }
        }

        protected void PaintSelectedNodesBackAndFore(Color back, Color fore)
        {
            foreach (System.Windows.Forms.TreeNode node in m_SelectedNodes)
            {
                node.BackColor = back;
                node.ForeColor = fore;
            }
        }

        /// <summary>
        /// Restores the tree view's own colors on every listed node. It returns without change when
        /// the list is empty, or when the first node is no longer in a tree view, because that node
        /// supplies the colors.
        /// </summary>
        protected void RemovePaintFromNodes()
        {
            if (m_SelectedNodes.Count == 0)
            {
                return;
            }
            TreeNode node = m_SelectedNodes[0];
            if (node.TreeView == null)
            {
                return;
            }
            Color back = node.TreeView.BackColor;
            Color fore = node.TreeView.ForeColor;
            foreach (System.Windows.Forms.TreeNode selectedNode in m_SelectedNodes)
            {
                selectedNode.BackColor = back;
                selectedNode.ForeColor = fore;
            }
        }

        #endregion

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // TreeView
            // 
            this.LabelEdit = true;
            this.AfterLabelEdit += new NodeLabelEditEventHandler(OnAfterLabelEdit);
            this.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(OnBeforeLabelEdit);

            this.ResumeLayout(false);
        }
        #endregion

        #region Label Edit Control events handling

        /// <summary>
        /// This is called to catch the key message for the ENTER key. If we do not handle
        /// this here, then ENTER key down will be catched by the system. So we call
        /// RaiseENTERKeyPress to notify the listeners of the enter key press.
        /// </summary>
        /// <returns></returns>
        protected override void WndProc(ref Message msg)
        {
            // HandleWM_KEYDOWN gets right amount of keystokes for input getting out of edit mode.
            if (msg.Msg == WM_KEYDOWN || msg.Msg == WM_GETDLGCODE)
            {
                // Both WM_KEYDOWN and WM_GETDLGCODE are checked, so the event is raised for either
                // message carrying Enter. The message still goes on to the base control
                // afterwards.
                if ((int)msg.WParam == VK_RETURN || msg.LParam.ToInt64() == ENTER_KEYDOWN)
                {
                    // ENTER KEY DOWN. Raise the enter key press event.
                    RaiseENTERKeyPress();
                }
            }
            else if (msg.Msg == WM_KEYUP)
            {
                // This is for making edit mode available using F2
                if ((int)msg.WParam == VK_F2)
                {
                    // F2 on key-up starts editing the selected node, which passes through the same
                    // BeforeLabelEdit check as any other edit.
                    HandleLabelEdit();
                }
            }
            else if (msg.Msg == WM_SETFOCUS)
            {
                // On focus gain the listed nodes get the highlight colors. On focus loss they keep
                // a SystemColors.Control background, so the selection stays marked.
                PaintSelectedNodesBackAndFore(System.Drawing.SystemColors.Highlight, System.Drawing.SystemColors.HighlightText);
            }
            else if (msg.Msg == WM_KILLFOCUS)
            {
                PaintSelectedNodesBackAndFore(System.Drawing.SystemColors.Control, System.Windows.Forms.Control.DefaultForeColor);
            }
            base.WndProc(ref msg) ;
        }

        protected override void OnBeforeLabelEdit(System.Windows.Forms.NodeLabelEditEventArgs e)
        {
            // base.OnBeforeLabelEdit raises BeforeLabelEdit, which runs the handler wired up in
            // InitializeComponent. The edit box is subclassed only if that handler did not cancel
            // the edit.
            base.OnBeforeLabelEdit(e);

            if (!e.CancelEdit)
            {
                // TVM_GETEDITCONTROL returns the handle of the edit box the tree view created for
                // this edit, or zero if there is none.
                IntPtr handle = SendMessage(this.Handle, TVM_GETEDITCONTROL, IntPtr.Zero, IntPtr.Zero);

                if (handle != IntPtr.Zero)
                {
                    // Any earlier edit box is released first so that the single hook is attached
                    // only to the current one.
                    if (m_Hook.Handle != System.IntPtr.Zero)
                    {
                        m_Hook.ReleaseHandle();
                    }

                    m_Hook.AssignHandle(handle);
                    m_Hook.ParentHandle = this.Handle;
                }
            }
        }

        private void HandleLabelEdit()
        {
            // perform label edit
            if (this.SelectedNode != null)
            {
                this.SelectedNode.BeginEdit();
            }
        }

        private void RaiseENTERKeyPress()
        {
            // If the ENTER is press then send the event.
            if (EnterKeyPressEvent != null)
                EnterKeyPressEvent(null, System.EventArgs.Empty);
        }

        /// <summary>
        /// Commits a rename only for a tag implementing INameEditable with a non-null label whose
        /// text differs from the current text by more than letter case. Every other case cancels
        /// the edit.
        /// </summary>
        private void OnAfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            object selectedtagItem = e.Node.Tag;
            string label = e.Label;
            string nodeText = e.Node.Text;

            if (selectedtagItem is INameEditable)
            {
                // e.Label is null when the user made no change or cancelled, and the comparison
                // with null is true only then. Because the text comparison ignores case, renaming
                // "abc" to "ABC" is cancelled.
                if (!string.Equals(nodeText, label, StringComparison.CurrentCultureIgnoreCase) && !string.Equals(label, null, StringComparison.CurrentCultureIgnoreCase))
                {

                    if (selectedtagItem != null)
                    {
                        (selectedtagItem as INameEditable).Name = label.Trim();
                        // The new name is read back. If the tag's Name setter did not keep the
                        // trimmed label, the edit is cancelled and the old text stays. For a label
                        // of "  Rx1 ", both the name and the node text become "Rx1".
                        if (string.Equals((selectedtagItem as INameEditable).Name, label.Trim(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            e.Node.Text = label.Trim();
                        }
                        else
                        {
                            e.CancelEdit = true;
                            e.Node.EndEdit(true);
                        }
                    }
                }
                else
                {
                    e.CancelEdit = true;
                    e.Node.EndEdit(true);
                }
            }
            else
            {
                e.CancelEdit = true;
                e.Node.EndEdit(true);
            }
        }

        private void OnBeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // Nodes without a tag pass this check, but their edit is cancelled later in
            // OnAfterLabelEdit because a null tag is not INameEditable.
            if ((e.Node != null) && (e.Node.Tag != null))
            {
                if (IsValideEditableNode(e.Node.Tag) == false)
                {
                    e.CancelEdit = true;
                    e.Node.EndEdit(true);
                }
            }
        }

        /// <summary>
        /// A tag is editable when it implements INameEditable, except a communication matrix whose
        /// DataBaseType is Network.
        /// </summary>
        private bool IsValideEditableNode(object selectedItem)
        {
            bool retValue = true;
            if (selectedItem is INameEditable)
            {
                //A communication matrix of the network database type cannot be renamed.
                if ((selectedItem is IBnCommunicationMatrix) && (selectedItem as IBnCommunicationMatrix).DataBaseType == Automation.DataBaseType.Network)
                {
                    retValue = false;
                }
            }
            else
            {
                retValue = false;
            }
            return retValue;
        }
        #endregion

    }
}
