/*
 * Deletes a batch of song groups inside one transaction, calling the supplied delete function on
 * each group. Every group is attempted even after one fails. The transaction is ended with the
 * combined result, and a dialog reports either success or the comma-joined names of the failed
 * groups.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace SelbeVel
{
	public static class LibraryUtils
	{
		public static void DeleteSongGroups<T>(LibraryDataManager ldm, List<T> groups, System.Func<LibraryDataManager, SongGroup, bool> deleteFunc, Window owner) where T : SongGroup {
			ldm.BeginTransaction();

			StringBuilder sb = new StringBuilder();
			bool success = true;
			foreach (SongGroup group in groups) {
				bool deleted = deleteFunc(ldm, group);
				// Stays true only if every delete returned true.
				success &= deleted;

				if (!deleted) {
					if (sb.Length > 0)
						sb.Append(", ");
					sb.Append(group.ToString());
				}
			}
			ldm.EndTransaction(success);

			if (success) {
				SimpleMessageBox smb = SimpleMessageBox.Create("", Properties.Resources.DeleteItemsSuccess);
				smb.Owner = owner;
				smb.ShowDialog();
			} else {
				SimpleMessageBox smb = SimpleMessageBox.Create("", string.Format(Properties.Resources.DeleteItemsFailed, sb.ToString()));
				smb.Owner = owner;
				smb.ShowDialog();
			}
		}
	}
}
