using System.Windows.Forms;

namespace SPManagedLibrary
{
	/// <summary>
	/// A node of the folder tree that remembers whether its sub folders were read in.
	/// </summary>
	public class DirectoryNode : TreeNode
	{
		private bool m_bSubDirectoriesAdded = false;

		public DirectoryNode(string strText) : base(strText)
		{
		}

		public bool SubDirectoriesAdded
		{
			get { return m_bSubDirectoriesAdded; }
			set { m_bSubDirectoriesAdded = value; }
		}
	}
}
