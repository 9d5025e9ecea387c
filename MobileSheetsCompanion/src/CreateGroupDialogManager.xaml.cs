/*
 * Runs the flow for creating a new song group of one kind, such as an album, artist, collection or
 * setlist, chosen by an integer id. Show opens a GroupNameDialog and passes ValidateGroupName as
 * the check the dialog runs on the entered name. That check rejects a name already used by a group
 * of the same kind. Otherwise it creates the group through the matching LibraryDataManager add
 * method, reports it to the optional callback and refreshes the filter controls for some kinds.
 * Both switches must use the same id constants.
 */
using SelbeVel;
using System;
using System.Windows;
namespace MobileSheetsCompanion
{
    public class CreateGroupDialogManager
    {
        public interface OnNewGroupCreatedListener
        {
            void OnNewGroupCreated(SongGroup group);
        }

        /// <summary>
        /// Group-kind ids passed to the constructor as groupId. GetDbList and ValidateGroupName
        /// both switch on them, so a new kind needs a case in each.
        /// </summary>
        private const int Setlists = 0;
        private const int Collections = 1;
        private const int Artists = 2;
        private const int Albums = 3;
        private const int Genres = 4;
        private const int Keys = 5;
        private const int SourceTypes = 6;
        private const int CustomGroups = 7;
        private const int Composers = 8;
        private const int TimeSignatures = 9;
        private const int Years = 10;

        private LibraryDataManager _ldm;
        private int _groupId;
        private String _groupType;
        private Action<SongGroup> _groupCreatedCallback;
        private Window _owner;

        public CreateGroupDialogManager(int groupId, string type, Action<SongGroup> groupCreatedCallback, Window owner)
        {
            // The data manager comes from the shared app instance and is not passed in by the
            // caller.
            _ldm = MobileSheetsCommonApp.Instance.Ldm;
            _groupId = groupId;
            _groupType = type;
            _groupCreatedCallback = groupCreatedCallback;
            _owner = owner;
        }

        /// <summary>
        /// Maps the group id to that kind's column list, which the duplicate lookup needs. An id
        /// outside 0–10 gives null.
        /// </summary>
        private DbColumnList GetDbList()
        {
            switch (_groupId)
            {
                case Albums:
                    return Album._dbList;
                case Artists:
                    return Artist._dbList;
                case Collections:
                    return Collection._dbList;
                case Composers:
                    return Composer._dbList;
                case CustomGroups:
                    return CustomGroup._dbList;
                case Genres:
                    return Genre._dbList;
                case Keys:
                    return Key._dbList;
                case Setlists:
                    return Setlist._dbList;
                case TimeSignatures:
                    return Signature._dbList;
                case SourceTypes:
                    return SourceType._dbList;
                case Years:
                    return Year._dbList;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns false only for a duplicate name. After a create attempt it returns true whether
        /// or not the group was actually added.
        /// </summary>
        private bool ValidateGroupName(GroupNameDialog dialog, String name, bool isEdit, bool isCopy)
        {
            //Check for group with same name already in that group
            if (_ldm.FindSongGroup(GetDbList(), name, _groupId) != null)
            {
                dialog.ShowCustomMessage(String.Format(SelbeVel.Properties.Resources.GroupAlreadyExists, _groupType));
                return false;   
            }

            // If no case matches the id, group stays null and the failure message below is shown.
            SongGroup group = null;
            switch (_groupId)
            {
                case Albums:
                    group = _ldm.AddNewAlbum(name);
                    break;
                case Artists:
                    group = _ldm.AddNewArtist(name);
                    break;
                case Collections:
                    group = _ldm.AddCollection(name);
                    break;
                case Composers:
                    group = _ldm.AddNewComposer(name);
                    break;
                case CustomGroups:
                    group = _ldm.AddNewCustomGroup(name);
                    break;
                case Genres:
                    group = _ldm.AddNewGenre(name);
                    break;
                case Keys:
                    group = _ldm.AddNewKey(name);
                    break;
                case Setlists:
                    group = _ldm.AddSetlist(name);
                    break;
                case TimeSignatures:
                    group = _ldm.AddNewSignature(name);
                    break;
                case SourceTypes:
                    group = _ldm.AddNewSourceType(name);
                    break;
                case Years:
                    group = _ldm.AddNewYear(name);
                    break;
            }

            if (group != null) //The update was successful
            {
                //Notify listener that a new group was created
                if (_groupCreatedCallback != null)
                    _groupCreatedCallback(group);

                // Only these four kinds trigger UpdateControls(false) on the filter manager after
                // a successful add.
                if (_groupId == Collections || _groupId == Keys || _groupId == Genres || _groupId == SourceTypes)
                    MobileSheetsCommonApp.Instance.FilterManager.UpdateControls(false);
            }
            else
            {
                // A failed add is reported in a message box owned by the name dialog.
                MessageBox.Show(dialog, SelbeVel.Properties.Resources.DbUpdateFailed);
            }

            return true;
        }

        public void Show()
        {
            // The dialog starts with an empty name. ShowDialog blocks until it closes, and Owner
            // keeps it modal over the given window.
            GroupNameDialog createGroupDialog = new GroupNameDialog("", _groupType, false, false, ValidateGroupName);
            createGroupDialog.Owner = _owner;
            createGroupDialog.ShowDialog();
        }
    }
}
