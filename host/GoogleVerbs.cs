namespace Jallavik.Host
{
	using System;
	using System.Linq;
	using System.Threading;
	using System.Windows.Forms;

	/// <summary>
	/// The user in front of the Google connector's dialogs.
	/// </summary>
	public static class GoogleVerbs
	{
		/// <summary>
		/// answer ACTION SECONDS: after SECONDS, prints the open dialog (title, texts, list items) and
		/// answers it: "ok", "cancel", "all" (checks every list item, then OK), or "pick:ENTRYID" (selects the
		/// folder of that entry id in the folder tree, then OK).
		/// </summary>
		public static void Answer(Program p, string[] a)
		{
			new Thread(() =>
			{
				Thread.Sleep(TimeSpan.FromSeconds(double.Parse(a[1])));
				var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
				form?.Invoke((Action)(() =>
				{
					Console.WriteLine("dialog: {0}", form.Text);
					foreach (var c in All(form))
					{
						if (c is Label)
							Console.WriteLine("dialog text: {0}", c.Text);
						if (c is CheckedListBox list)
							for (int i = 0; i < list.Items.Count; i++)
							{
								if (a[0] == "all")
									list.SetItemChecked(i, true);
								Console.WriteLine("dialog item: [{0}] {1}", list.GetItemChecked(i) ? "x" : " ", list.Items[i]);
							}
						if (c is TreeView tree)
						{
							foreach (TreeNode n in tree.Nodes)
								Console.WriteLine("dialog item: {0}{1}", n.Text, n.Nodes.Count > 0 ? " (" + n.Nodes.Count + " below)" : "");
							if (a[0].StartsWith("pick:"))
							{
								tree.ExpandAll();
								tree.SelectedNode = Nodes(tree.Nodes).FirstOrDefault(n => ((Tuple<string, string>)n.Tag).Item1 == a[0].Substring(5));
								Console.WriteLine("dialog pick: {0}", tree.SelectedNode?.FullPath ?? "none");
							}
						}
					}
					((Button)(a[0] == "cancel" ? form.CancelButton : form.AcceptButton)).PerformClick();
				}));
			}) { IsBackground = true }.Start();
		}

		/// <summary>
		/// initialize: asks every node for its state again, as the client does when it shows them.
		/// </summary>
		public static void Initialize(Program p, string[] a)
		{
			foreach (var node in p.Nodes)
			{
				try
				{
					node.Initialize();
					Console.WriteLine("node {0}: ready", node.GetName());
				}
				catch (Exception e)
				{
					Console.WriteLine("node {0}: {1}", node.GetName(), Program.Message(e));
				}
			}
		}

		private static TreeNode[] Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes))).ToArray();

		private static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();
	}
}
