/*
 * Shows bus configurations as nodes in a tree view and passes tree interaction to a context-menu
 * provider. Each added configuration gets a TreeBuilder, chosen by tree type, that builds its
 * nodes into the shared tree view. m_ConfigurationTreeDictionary records that builder so the
 * configuration can later be removed, rebuilt on reload, or switched to another tree type, with
 * its top-level node put back at its old position. Right-clicks and the Apps key ask the provider
 * for a menu, and a flag stops WndProc from passing on the next message once a menu is shown.
 * WndProc also records monitoring and animation start/stop messages in shared static flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;

namespace torneTec.BusNavigator.BusNavigatorControl
{
	public class BusNavigatorControl : UserControl, IBnBusNavigatorControl
	{
		private IBnContextMenuProvider m_contextMenuProvider;
		private bool m_CancelRightClickEvent; // flag to cancel base treeview context menu handling
		private CustomTreeView m_Treeview;
		/// <summary>
		/// Maps each configuration to the builder that produced its nodes, keyed by tree type; the
		/// inner dictionary holds exactly one entry, added by AddBusConfigurationInternal.
		/// </summary>
		private Dictionary<IBnBusConfiguration, Dictionary<NavigatorTreeType, TreeBuilder>> m_ConfigurationTreeDictionary = new Dictionary<IBnBusConfiguration, Dictionary<NavigatorTreeType, TreeBuilder>>();

		/// <summary>
		/// Matches the Dispose(bool) signature so Dispose can be marshalled to the UI thread
		/// through Invoke.
		/// </summary>
		private delegate void DisposeDelegate(bool disposing);

		/// <summary>
		/// Win32 SetParent, used to move the tree view's native window under a host window given as
		/// a raw handle.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "SetParent")]
		private static extern IntPtr SetParent(
		IntPtr hWndChild, IntPtr hWndNewParent);

		public BusNavigatorControl()
		{
			InitializeComponent();
		}

		private CustomTreeView TreeView
		{
			get
			{
				// InitializeComponent already assigns m_Treeview in the constructor, so this
				// branch runs only when the field is null, which is how Dispose leaves it.
				if (m_Treeview == null)
				{
					m_Treeview = new CustomTreeView();

					m_Treeview.Dock = DockStyle.Fill;
					m_Treeview.Location = new System.Drawing.Point(0, 0);
					m_Treeview.Name = "Treeview";
					m_Treeview.Size = new Size(600, 800);
					m_Treeview.Scrollable = true;
					m_Treeview.ImageList = new ImageList();
					m_Treeview.ImageList.ColorDepth = ColorDepth.Depth32Bit;
					m_Treeview.ImageList.ImageSize = new Size(16, 16);
					m_Treeview.Parent = this;
					// A tree view created here has none of the designer subscriptions, so the
					// handlers are attached explicitly.
					RegisterTreeEvents();
				}
				return m_Treeview;
			}
		}

		private void RegisterTreeEvents()
		{
			m_Treeview.KeyDown += new KeyEventHandler(OnTreeViewKeyDown);
			m_Treeview.AfterSelect += new TreeViewEventHandler(OnNodeAfterSelect);
			m_Treeview.LostFocus += new EventHandler(OnTreeViewLostFocus);
			m_Treeview.GotFocus += new EventHandler(OnTreeViewGotFocus);
			m_Treeview.NodeMouseClick += new TreeNodeMouseClickEventHandler(OnNodeMouseClick);
			m_Treeview.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(OnNodeMouseDoubleClick);
		}

		private void UnRegisterTreeEvents()
		{
			// Removal with fresh delegate instances works because delegates compare equal when
			// target and method match.
			m_Treeview.KeyDown -= new KeyEventHandler(OnTreeViewKeyDown);
			m_Treeview.AfterSelect -= new TreeViewEventHandler(OnNodeAfterSelect);
			m_Treeview.LostFocus -= new EventHandler(OnTreeViewLostFocus);
			m_Treeview.GotFocus -= new EventHandler(OnTreeViewGotFocus);
			m_Treeview.NodeMouseClick -= new TreeNodeMouseClickEventHandler(OnNodeMouseClick);
			m_Treeview.NodeMouseDoubleClick -= new TreeNodeMouseClickEventHandler(OnNodeMouseDoubleClick);
			m_Treeview.EnterKeyPressEvent -= new EventHandler(OnENTERKeyPress);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Replaced by whatever menu the provider returns each time a menu is requested, so it
		/// always refers to the last menu built.
		/// </summary>
		private ContextMenuStrip m_ContextMenuStrip;
		/// <summary>
		/// Not shown on its own; it is inserted at the top of the provider's menu when a
		/// configuration node is right-clicked.
		/// </summary>
		private ToolStripMenuItem toolStripNetworkNodeHierarchy;
		private ImageList m_ImageList;
		/// <summary>
		/// Guards Dispose so a second call does nothing.
		/// </summary>
		private bool m_Disposed = false;

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BusNavigatorControl));
			this.m_ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.toolStripNetworkNodeHierarchy = new System.Windows.Forms.ToolStripMenuItem();
			this.m_ImageList = new System.Windows.Forms.ImageList(this.components);
			this.m_Treeview = new CustomTreeView();
			this.m_ContextMenuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// contextMenuStrip1
			// 
			this.m_ContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripNetworkNodeHierarchy});
			this.m_ContextMenuStrip.Name = "contextMenuStrip1";
			resources.ApplyResources(this.m_ContextMenuStrip, "m_ContextMenuStrip");
			// 
			// toolStripNetworkNodeHierarchy
			// 
			this.toolStripNetworkNodeHierarchy.CheckOnClick = true;
			this.toolStripNetworkNodeHierarchy.Name = "toolStripNetworkNodeHierarchy";
			resources.ApplyResources(this.toolStripNetworkNodeHierarchy, "toolStripNetworkNodeHierarchy");
			this.toolStripNetworkNodeHierarchy.Click += new System.EventHandler(this.OnMenuNetworkNodeHierarchyClick);
			// 
			// m_ImageList
			// 
			this.m_ImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			resources.ApplyResources(this.m_ImageList, "m_ImageList");
			this.m_ImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// m_Treeview
			// 
			resources.ApplyResources(this.m_Treeview, "m_Treeview");
			this.m_Treeview.ImageList = this.m_ImageList;
			this.m_Treeview.LabelEdit = true;
			this.m_Treeview.Name = "m_Treeview";
			this.m_Treeview.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.OnNodeMouseDoubleClick);
			this.m_Treeview.EnterKeyPressEvent += new System.EventHandler(this.OnENTERKeyPress);
			this.m_Treeview.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.OnNodeAfterSelect);
			this.m_Treeview.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.OnNodeMouseClick);
			this.m_Treeview.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnTreeViewKeyDown);
			// 
			// BusNavigatorControl
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.m_Treeview);
			this.Name = "BusNavigatorControl";
			this.m_ContextMenuStrip.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region IBnBusNavigatorControl Members

		/// <summary>
		/// The callback is not used; every configuration added this way starts as a TreeOfTypes
		/// tree.
		/// </summary>
		public void AddBusConfiguration(IBnBusNavigatorControlEvents NavigatorControlCallback, IBnBusConfiguration busConfiguration)
		{
			AddBusConfigurationInternal(busConfiguration, NavigatorTreeType.TreeOfTypes);
		}

		private void OnBusConfigurationReloaded(object sender, EventArgs e)
		{
			IBnBusConfiguration configuration = sender as IBnBusConfiguration;
			if (configuration != null)
			{
				TreeNode configurationNode = GetConfigurationNode(configuration);
				if (configurationNode != null)
				{
					// The old position is captured before removal so the rebuilt node can be moved
					// back; for example, if the node sat at index 1 and the builder appends the
					// new one at index 3, it is removed from 3 and inserted at 1.
					int index = TreeView.Nodes.IndexOf(configurationNode);
					RemoveBusConfiguration(configuration);
					// Rebuilds with the tree type stored on the configuration, so a type chosen
					// through the menu survives a reload.
					AddBusConfigurationInternal(configuration, (configuration as IBusConfigurationInternal).TreeType);
					TreeNode newConfigurationNode = GetConfigurationNode(configuration);
					int newIndex = TreeView.Nodes.IndexOf(newConfigurationNode);
					TreeView.Nodes.RemoveAt(newIndex);
					TreeView.Nodes.Insert(index, newConfigurationNode);
				}
			}
		}

		/// <summary>
		/// Unknown configurations are ignored; otherwise every builder removes its nodes and the
		/// reload subscription is dropped, so later reloads no longer rebuild it.
		/// </summary>
		public void RemoveBusConfiguration(IBnBusConfiguration BusConfiguration)
		{
			if (m_ConfigurationTreeDictionary.ContainsKey(BusConfiguration))
			{
				Dictionary<NavigatorTreeType, TreeBuilder> treeDictionary = m_ConfigurationTreeDictionary[BusConfiguration];
				foreach (NavigatorTreeType nType in treeDictionary.Keys)
				{
					treeDictionary[nType].RemoveTree(BusConfiguration);
				}

				m_ConfigurationTreeDictionary.Remove(BusConfiguration);
				(BusConfiguration as IBusConfigurationInternal).BusConfigurationReloaded -= OnBusConfigurationReloaded;

			}
		}

		public void SetParentWindowHandle(int handle)
		{
			// -1 is the "no handle" value, the same one m_Handle starts with; only the tree view's
			// window is reparented, not this control.
			if (-1 != handle)
			{
				m_Handle = handle;
				SetParent(TreeView.Handle, new IntPtr(m_Handle));
			}
		}

		public void SetContextMenuProvider(IBnContextMenuProvider ContextMenuProvider)
		{
			m_contextMenuProvider = ContextMenuProvider;
		}

		public int GetWindowHandle()
		{
			// Reading Handle creates the native window if it does not exist yet.
			return (int)Handle;
		}
		#endregion // IBnBusNavigatorControl Members

		#region Management Methods

		private TreeBuilder CreateTreeBuilder(NavigatorTreeType treeType)
		{
			TreeBuilder tb = null;

			// Only NetworknodeHierarchy gets the NetworkVariant builder; any other type falls back
			// to DefaultTreeBuilder.
			if (treeType == NavigatorTreeType.NetworknodeHierarchy)
			{
				tb = new NetworkVariant();
			}
			else
			{
				tb = new DefaultTreeBuilder();
			}
			// Going through the property makes sure the builder gets a tree view even if the field
			// had been cleared.
			tb.TreeView = TreeView;
			return tb;
		}

		private void ChangeTreeType(IBnBusConfiguration configuration, NavigatorTreeType typeOfTree)
		{
			// Same remove, rebuild and reposition sequence as a reload, but with the requested
			// type instead of the stored one.
			if (m_ConfigurationTreeDictionary.ContainsKey(configuration))
			{
				TreeNode configurationNode = GetConfigurationNode(configuration);
				if (configurationNode != null)
				{
					int index = TreeView.Nodes.IndexOf(configurationNode);
					RemoveBusConfiguration(configuration);
					AddBusConfigurationInternal(configuration, typeOfTree);
					TreeNode newConfigurationNode = GetConfigurationNode(configuration);
					int newIndex = TreeView.Nodes.IndexOf(newConfigurationNode);
					TreeView.Nodes.RemoveAt(newIndex);
					TreeView.Nodes.Insert(index, newConfigurationNode);
				}
			}
		}

		/// <summary>
		/// Searches top-level nodes only and compares Tag by reference, returning the first match
		/// or null.
		/// </summary>
		private TreeNode GetConfigurationNode(IBnBusConfiguration configuration)
		{
			foreach (TreeNode node in TreeView.Nodes)
			{
				if (node.Tag == configuration)
					return node;
			}
			return null;
		}

		private void AddBusConfigurationInternal(IBnBusConfiguration busConfiguration, NavigatorTreeType navigatorTreeType)
		{
			if (busConfiguration != null)
			{
				// A configuration that is already present is left as is: no rebuild and no second
				// reload subscription.
				if (!m_ConfigurationTreeDictionary.ContainsKey(busConfiguration))
				{
					TreeBuilder tb = CreateTreeBuilder(navigatorTreeType);
					m_ConfigurationTreeDictionary[busConfiguration] = new Dictionary<NavigatorTreeType, TreeBuilder>();
					m_ConfigurationTreeDictionary[busConfiguration].Add(navigatorTreeType, tb);
					tb.BuildTree(busConfiguration);

					(busConfiguration as IBusConfigurationInternal).BusConfigurationReloaded += OnBusConfigurationReloaded;

					// Checked after building; if it is null, the error is both shown and logged,
					// but the configuration stays registered.
					if (tb.TreeView == null)
					{
						ErrorHandler.Show(Convert.ToInt32(CommonError.TreeViewNotInitialized), Severity.Error, DialogFormat.ShowBoth);
						ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.TreeViewNotInitialized), Severity.Error);
					}
				}
			}
			else
			{
				ErrorHandler.Show(Convert.ToInt32(CommonError.ConfigurationNotInitialized), Severity.Error, DialogFormat.ShowBoth);
				ErrorHandler.AddToLogFile(Convert.ToInt32(CommonError.ConfigurationNotInitialized), Severity.Error);
			}

		}

		int m_Handle = -1;
		#endregion // Management methods

		#region Event handlers

		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		protected override void WndProc(ref Message m)
		{
			// Each registered message sets or clears one of the shared static running flags; the
			// message is then handled like any other.
			if (m.Msg == MonitoringAnimationNotifications.m_msgCANMonitoringStarted)
			{
				MonitoringAnimationNotifications.m_bCANMonitoringRunning = true;
			}
			else if (m.Msg == MonitoringAnimationNotifications.m_msgCANMonitoringStopped)
			{
				MonitoringAnimationNotifications.m_bCANMonitoringRunning = false;
			}
			else if (m.Msg == MonitoringAnimationNotifications.m_msgLINMonitoringStarted)
			{
				MonitoringAnimationNotifications.m_bLINMonitoringRunning = true;
			}
			else if (m.Msg == MonitoringAnimationNotifications.m_msgLINMonitoringStopped)
			{
				MonitoringAnimationNotifications.m_bLINMonitoringRunning = false;
			}
			else if (m.Msg == MonitoringAnimationNotifications.m_msgAnimationStarted)
			{
				MonitoringAnimationNotifications.m_bAnimationRunning = true;
			}
			else if (m.Msg == MonitoringAnimationNotifications.m_msgAnimationStopped)
			{
				MonitoringAnimationNotifications.m_bAnimationRunning = false;
			}

			// When a menu has just been shown, the next message of any kind is swallowed and the
			// flag is reset, so only that one message skips base handling.
			if (m_CancelRightClickEvent)
			{
				m_CancelRightClickEvent = false;
			}
			else
				base.WndProc(ref m);
		}

		private void CloseContextMenu()
		{
			if (m_ContextMenuStrip != null)
			{
				m_ContextMenuStrip.Close();
			}
		}

		private void OnTreeViewKeyDown(object sender, KeyEventArgs e)
		{
			// Any open menu is closed first, so a key press never leaves a stale menu on screen.
			CloseContextMenu();
			// In the default implementation the VK_APPS key is ignored
			// The context menu is called in the OnNodeMouseClick event instead
			// The VK_APPS key is 93 (or Keys.Apps)
			// If this key is pressed, the context menu has to be called
			if (e.KeyValue == (int)Keys.Apps && m_contextMenuProvider != null)
			{
				// With several nodes selected, each tag is cast to IBnMessage; tags of any other
				// type become null entries in the array.
				if (m_Treeview.SelectedNodes.Count > 1)
				{
					List<IBnMessage> messages = new List<IBnMessage>();
					foreach (TreeNode node in m_Treeview.SelectedNodes)
					{
						messages.Add(node.Tag as IBnMessage);
					}
					m_ContextMenuStrip = m_contextMenuProvider.GetContextMenu(messages.ToArray(), components);
				}

				else if (m_Treeview.SelectedNodes.Count == 1)
				{
					m_ContextMenuStrip = m_contextMenuProvider.GetContextMenu(m_Treeview.SelectedNode.Tag, components);
				}
				if (m_ContextMenuStrip != null && m_Treeview.SelectedNode != null)
				{
					Rectangle r = m_Treeview.SelectedNode.Bounds;
					// The menu opens at the node's right edge, 105 pixels below its bottom; for
					// bounds X=20, Width=80, Y=40, Height=18 the point is (100, 163).
					Point point = new Point(r.X + m_Treeview.SelectedNode.Bounds.Width,
						m_Treeview.SelectedNode.Bounds.Y + m_Treeview.SelectedNode.Bounds.Height + 105);

					// Removing before adding keeps the handler attached once even when the
					// provider returns the same menu again.
					m_ContextMenuStrip.KeyDown -= new KeyEventHandler(OnContextMenuStripKeyDown);
					m_ContextMenuStrip.KeyDown += new KeyEventHandler(OnContextMenuStripKeyDown);
					m_ContextMenuStrip.Show(point);
					m_CancelRightClickEvent = true;
					// Suppressing the key and setting the flag keep the Apps key from triggering a
					// second menu.
					e.SuppressKeyPress = true;
				}
			}
			// handle delete of node
			if (e.KeyData == Keys.Delete)
			{
				DeleteSelectedNodes();
			}
		}

		private void OnENTERKeyPress(object sender, EventArgs e)
		{
			// Enter acts like a double-click, but only for providers that also implement the
			// internal interface.
			if (m_Treeview.SelectedNode != null && m_contextMenuProvider is IBnContextMenuProviderInternal)
				(m_contextMenuProvider as IBnContextMenuProviderInternal).HandleDoubleClick(m_Treeview.SelectedNode.Tag);
		}

		private void DeleteSelectedNodes()
		{
			// Deletion happens only for a single selected node whose tag is IDeletable; with
			// several nodes selected nothing is deleted.
			if (m_Treeview.SelectedNodes.Count == 1 && m_Treeview.SelectedNodes[0].Tag is IDeletable)
			{
				(m_Treeview.SelectedNodes[0].Tag as IDeletable).Delete();
			}
		}

		private void OnNodeAfterSelect(object sender, TreeViewEventArgs e)
		{
			if (e.Node.Tag != null)
			{
				// The configuration that owns the selected item is looked up from the tag and
				// notified; tags without one are ignored.
				IBusConfigurationInternal bci = ConfigurationHelper.GetBusConfiguration(e.Node.Tag) as IBusConfigurationInternal;
				if (bci != null)
				{
					bci.OnItemSelected(e.Node.Tag);
				}
			}
		}

		private void OnTreeViewLostFocus(object sender, EventArgs e)
		{
			// Without focus, selected nodes keep a light grey background so the selection stays
			// visible.
			SelectNodes(SystemColors.ControlLight, m_Treeview.ForeColor);
		}

		private void OnTreeViewGotFocus(object sender, EventArgs e)
		{
			SelectNodes(SystemColors.Highlight, SystemColors.HighlightText);
		}
		protected virtual void OnNodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			CloseContextMenu();
			if ((m_contextMenuProvider != null) && (e.Button == MouseButtons.Right) && (TreeView != null))
			{
				// The node under the cursor becomes selected before the menu is built, so the menu
				// refers to the node that was clicked.
				TreeView.SelectedNode = TreeView.GetNodeAt(e.X, e.Y);
				if (TreeView.SelectedNode != null)
				{
					if (m_Treeview.SelectedNodes.Count > 1)
					{
						List<IBnMessage> messages = new List<IBnMessage>();
						foreach (TreeNode node in m_Treeview.SelectedNodes)
						{
							messages.Add(node.Tag as IBnMessage);
						}
						m_ContextMenuStrip = m_contextMenuProvider.GetContextMenu(messages.ToArray(), components);
						if (m_ContextMenuStrip != null)
						{
							m_ContextMenuStrip.Show(Cursor.Position);
							m_CancelRightClickEvent = true;
						}
					}

					else
					{
						m_ContextMenuStrip = m_contextMenuProvider.GetContextMenu(e.Node.Tag, components);
						if (m_ContextMenuStrip != null)
						{
							if (e.Node.Tag is IBnBusConfiguration)
							{
								// Configuration nodes get the hierarchy toggle at the top of the
								// menu, checked when the configuration currently uses the network
								// node hierarchy.
								m_ContextMenuStrip.Items.Insert(0, toolStripNetworkNodeHierarchy);
								toolStripNetworkNodeHierarchy.Checked = (e.Node.Tag as IBusConfigurationInternal).TreeType == NavigatorTreeType.NetworknodeHierarchy;
							}

							m_ContextMenuStrip.Show(Cursor.Position);
							m_CancelRightClickEvent = true;
						}
					}
				}
				// Runs whichever branch supplied the menu, so its Apps key handling is attached
				// exactly once.
				if (m_ContextMenuStrip != null)
				{
					m_ContextMenuStrip.KeyDown -= new KeyEventHandler(OnContextMenuStripKeyDown);
					m_ContextMenuStrip.KeyDown += new KeyEventHandler(OnContextMenuStripKeyDown);
				}
			}

		}

		private void OnNodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			// Double-clicks do nothing unless the provider implements the internal interface; only
			// the left button counts.
			if (m_contextMenuProvider as IBnContextMenuProviderInternal != null)
			{
				if (e.Button == MouseButtons.Left)
				{
					if (e.Node != null)
					{
						// collapse or expand Filter and Logging nodes if user pressed double click
						if (e.Node.Tag is IBnMonitoringFilter || e.Node.Tag is IBnLogging || e.Node.Tag is IBnReplay || e.Node.Tag is IBnMonitor)
						{
							if (e.Node.IsExpanded)
							{
								e.Node.Collapse();
							}
							else
							{
								e.Node.Expand();
							}
						}
						(m_contextMenuProvider as IBnContextMenuProviderInternal).HandleDoubleClick(e.Node.Tag);
					}
				}
			}
		}

		private void OnContextMenuStripKeyDown(object sender, KeyEventArgs e)
		{
			// Pressing Apps while the menu is open is swallowed and sets the flag, so WndProc
			// skips the next message instead of opening another menu.
			if (e.KeyValue == (int)Keys.Apps)
			{
				m_CancelRightClickEvent = true;
				e.SuppressKeyPress = true;
			}
		}

		private void OnMenuNetworkNodeHierarchyClick(object sender, EventArgs e)
		{
			if (m_Treeview.SelectedNode != null && m_Treeview.SelectedNode.Tag != null && m_Treeview.SelectedNode.Tag is IBnBusConfiguration)
			{
				// CheckOnClick has already flipped Checked by the time Click fires, so the new
				// state gives the requested type.
				NavigatorTreeType nType = toolStripNetworkNodeHierarchy.Checked ? NavigatorTreeType.NetworknodeHierarchy : NavigatorTreeType.TreeOfTypes;
				(m_Treeview.SelectedNode.Tag as IBusConfigurationInternal).TreeType = nType;
				// The type is stored on the configuration before the rebuild, so later reloads
				// rebuild with the same type.
				ChangeTreeType(m_Treeview.SelectedNode.Tag as IBnBusConfiguration, nType);
			}
		}
		#endregion // Event Handlers
		private void SelectNodes(Color backColor, Color foreColor)
		{
			// Node colours are set by hand, so the focus handlers decide how the current selection
			// looks.
			if (m_Treeview.SelectedNodes != null && m_Treeview.SelectedNodes.Count > 0)
			{
				foreach (TreeNode node in m_Treeview.SelectedNodes)
				{
					// mark node as selected
					node.BackColor = backColor;
					node.ForeColor = foreColor;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// When called from another thread, the call is sent synchronously to the UI thread and
			// repeated there.
			if (!this.InvokeRequired)
			{
				if (!m_Disposed)
				{
					m_Disposed = true;

					// The base class is disposed before the tree view is unsubscribed, disposed
					// and cleared.
					base.Dispose(disposing);

					if (disposing && m_Treeview != null)
					{
						UnRegisterTreeEvents();
						m_Treeview.Dispose();
						m_Treeview = null;
					}
				}
			}
			else
			{
				DisposeDelegate d = new DisposeDelegate(Dispose);
				this.Invoke(d, disposing);
			}
		}
	}
}
