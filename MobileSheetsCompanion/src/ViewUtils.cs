/*
 * Builds the GridView columns of every registered ListView from one shared column list and saves
 * that list to a preference file. SetupListView registers a view, loads Columns from ColumnMap and
 * the saved preferences on first use, builds the view's columns and listens for header moves. A
 * header move reorders and renumbers Columns, saves at once and rebuilds the other views. A column
 * resize updates the stored width for that view's size and saves after a 250 ms pause. ColumnMap
 * and Columns hold the same ColumnData objects, so a change made through one is seen through the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Utility;
using SelbeVel;

namespace MobileSheetsCompanion {
	public class ViewUtils {
		private static string PREF_FILE = "listcolumns";

		/// <summary>
		/// Every view set up so far; RefreshLists, header moves and header renames walk this list.
		/// </summary>
		private static List<ListView> ListViews = new List<ListView>();

		/// <summary>
		/// One column's settings, shared by all views; Index is the sort key for Columns and is
		/// written back to the preference file.
		/// </summary>
		public class ColumnData : IComparable<ColumnData>, IComparable {
			public string Name { get; set; }
			public int Index { get; set; }
			public double LargeWidth { get; set; }
			public double SmallWidth { get; set; }
			public string Property { get; set; }
			public TextAlignment Alignment { get; set; }
			public bool Visible { get; set; }

			public ColumnData(string name, int index, double largeWidth, double smallWidth, string prop, TextAlignment alignment, bool visible) {
				Name = name;
				Index = index;
				LargeWidth = largeWidth;
				SmallWidth = smallWidth;
				Property = prop;
				Alignment = alignment;
				Visible = visible;
			}

			/// <summary>
			/// Orders by Index alone; a null other sorts after this one.
			/// </summary>
			public int CompareTo(ColumnData other) {
				if (other == null)
					return -1;

				if (Index < other.Index)
					return -1;

				if (Index > other.Index)
					return 1;
				else
					return 0;
			}

			public override string ToString() {
				return Name;
			}

			public int CompareTo(object obj) {
				ColumnData other = obj as ColumnData;
				if(obj != null)
					return CompareTo(other);
				return -1;
			}
		}

		/// <summary>
		/// Keys are the fixed prefixes of the preference entries, for example "Title_index"; the
		/// values are defaults, which readColumns overwrites in place from saved settings.
		/// </summary>
		public static Dictionary<string, ColumnData> ColumnMap = new Dictionary<string, ColumnData>() {
			{"HasAudio", new ColumnData("♪", 0, 25.0, 25.0, "HasAudioText", TextAlignment.Center, true)},
			{"Title",  new ColumnData("Title", 0, 200.0, 200.0,  "Title", TextAlignment.Left, true)},
			{"Artists",  new ColumnData("Artists", 1, 200.0, 150.0, "ArtistsStr", TextAlignment.Left, true)},
			{"Albums",  new ColumnData("Albums", 2, 200.0, 150.0, "AlbumsStr", TextAlignment.Left , true)},
			{"Genres",  new ColumnData("Genres", 3, 175.0, 120.0, "GenresStr", TextAlignment.Left, true)},
			{"Composers",  new ColumnData("Composers", 4, 200.0, 150.0, "ComposersStr", TextAlignment.Left, true)},
			{"Keys",  new ColumnData("Keys", 5, 130.0, 100.0, "KeysStr", TextAlignment.Left, true)},
			{"Collections",  new ColumnData("Collections", 4, 200.0, 150.0, "CollectionsStr", TextAlignment.Left, true)},
			{"CustomGroups",  new ColumnData("Custom Group", 6, 200.0, 150.0, "CustomGroupsStr", TextAlignment.Left, true)},
			{"SourceTypes",  new ColumnData("Source Types", 7, 200.0, 150.0, "SourceTypesStr", TextAlignment.Left, true)},
			{"Signatures",  new ColumnData("Signatures", 8, 200.0, 150.0, "SignaturesStr", TextAlignment.Left, false)},
			{"Years",  new ColumnData("Years", 9, 200.0, 150.0, "YearsStr", TextAlignment.Left, false)},
			{"Difficulty",  new ColumnData("Difficulty", 10, 120.0, 75.0, "DifficultyStr", TextAlignment.Center, true)},
			{"Custom",  new ColumnData("Custom", 11, 200.0, 150.0, "Custom", TextAlignment.Center, true)},
			{"Custom2",  new ColumnData("Custom2", 11, 200.0, 150.0, "Custom2", TextAlignment.Center, false)},
			{"Rating",  new ColumnData("Rating", 12, 100.0, 80.0, "Rating", TextAlignment.Center, true)},
			{"DateCreated",  new ColumnData("Date Created", 13, 200.0, 150.0, "DateCreatedStr", TextAlignment.Center, true)},
			{"LastModified",  new ColumnData("Last Modified", 14, 200.0, 150.0, "LastModifiedStr", TextAlignment.Center, true)},
			{"Files",  new ColumnData("Files", 15, 200.0, 200.0, "FilesStr", TextAlignment.Left, false)},
			{"FileSizes",  new ColumnData("File Sizes", 16, 200.0, 200.0, "FileSizesStr", TextAlignment.Left, false)},
			{"AudioFiles",  new ColumnData("Audio Files", 17, 200.0, 200.0, "AudioFilesStr", TextAlignment.Left, false)},
			{"Tempos",  new ColumnData("Tempos", 18, 200.0, 200.0, "TemposStr", TextAlignment.Left, false)},
			{"Duration",  new ColumnData("Duration", 19, 200.0, 200.0, "DurationStr", TextAlignment.Left, false)},
			{"MidiNumber",  new ColumnData("MIDI Number", 20, 125.0, 75.0, "MidiNumberStr", TextAlignment.Center, false)}
		};

		public static List<ColumnData> Columns = new List<ColumnData>();

		/// <summary>
		/// Chooses LargeWidth or SmallWidth per view; RefreshList and the resize handler look the
		/// view up here, so its entry must exist before either runs.
		/// </summary>
		public static Dictionary<ListView, bool> UseLargeSizeMap = new Dictionary<ListView, bool>();

		public static ListView MainListView = null;

		/// <summary>
		/// One-shot timer that delays saving after resizes; it is created on the first resize and
		/// re-armed after that.
		/// </summary>
		private static Timer _timer;

		/// <summary>
		/// Renames the custom group column from LibraryConfig; nothing happens when the name is
		/// already current.
		/// </summary>
		public static void OnConfigRead() {
			// Only the header text changes. The column is found by its grid position, which counts
			// only the visible entries of Columns, and failures, such as a view that is not a
			// GridView or an index out of range, are ignored.
			if (ColumnMap.TryGetValue("CustomGroups", out ColumnData cc) && !cc.Name.Equals(LibraryConfig.CustomGroupName)) {
				cc.Name = LibraryConfig.CustomGroupName;
				if(cc.Visible) {
					foreach(ListView lv in ListViews) {
						try {
							GridView gv = lv.View as GridView;
							gv.Columns[Columns.FindAll(c => c.Visible).IndexOf(cc)].Header = cc.Name;
						} catch(Exception) { }
					}
				}
			}
		}

		/// <summary>
		/// Drops every view but MainListView and keeps only its size choice; if it had no entry,
		/// TryGetValue gives false and small widths are used.
		/// </summary>
		public static void Reset() {
			for (int i = ListViews.Count - 1; i >= 0; i--) {
				if (ListViews[i] != MainListView)
					ListViews.RemoveAt(i);
			}
			UseLargeSizeMap.TryGetValue(MainListView, out bool useLargeSize);
			UseLargeSizeMap.Clear();
			UseLargeSizeMap[MainListView] = useLargeSize;
		}

		public static void SetupListView(ListView listView, bool useLargeSize) {
			GridView gv = listView.View as GridView;
			// Loaded runs again each time a tab is shown; a list view is kept once, with one handler.
			if (!ListViews.Contains(listView))
				ListViews.Add(listView);
			UseLargeSizeMap[listView] = useLargeSize;

			// Columns is loaded once, on the first setup, and shared by all later views.
			if (Columns.Count == 0)
				readColumns();
			
			RefreshList(listView);
			gv.Columns.CollectionChanged -= OnColumnsChanged;
			gv.Columns.CollectionChanged += OnColumnsChanged;
		}

		private static void OnColumnsChanged(object s, NotifyCollectionChangedEventArgs e) {
			// The sender is a GridViewColumnCollection; this finds the registered view whose
			// GridView owns it.
			HandleColumnReorder(s, ListViews.Find(lv => (lv.View as GridView)?.Columns == s), e);
		}

		public static bool IsMidiNumberShown() {
			return ColumnMap["MidiNumber"].Visible;
		}
		
		protected static void readColumns() {
			Columns.Clear();

			// Each setting is read with the current ColumnMap value as its default, so a missing
			// key keeps the built-in value.
			PreferenceDocument doc = new PreferenceDocument(PREF_FILE);
			if (doc.Open(true)) {
				foreach (KeyValuePair<string, ColumnData> data in ColumnMap) {
					data.Value.Name = doc.GetString(data.Key + "_name", data.Value.Name);
					data.Value.Index = doc.GetInt(data.Key + "_index", data.Value.Index);
					data.Value.LargeWidth = doc.GetDouble(data.Key + "_largewidth", data.Value.LargeWidth);
					data.Value.SmallWidth = doc.GetDouble(data.Key + "_smallwidth", data.Value.SmallWidth);
					data.Value.Property = doc.GetString(data.Key + "_property", data.Value.Property);
					data.Value.Alignment = (TextAlignment) doc.GetInt(data.Key + "_alignment", (int) data.Value.Alignment);
					data.Value.Visible = doc.GetBoolean(data.Key + "_visible", data.Value.Visible);
					Columns.Add(data.Value);
				}
			} else {
				foreach (KeyValuePair<string, ColumnData> data in ColumnMap) {
					Columns.Add(data.Value);
				}
			}

			// Sort uses CompareTo, so Columns ends in Index order, which is the left-to-right
			// order RefreshList builds.
			Columns.Sort();
		}

		public static void RefreshLists() {
			foreach (ListView lv in ListViews) {
				RefreshList(lv);
			}
		}

		public static void RefreshList(ListView lv) {
			GridView gView = lv.View as GridView;
			// Columns are rebuilt from scratch; hidden entries get no GridViewColumn, so grid
			// positions count only visible entries.
			gView.Columns.Clear();

			foreach (ColumnData data in Columns) {
				var thisData = data;
				if (thisData.Visible) {
					var gvc = new GridViewColumn();
					// Each cell gets its own TextBlock, bound one way to the property of the row
					// item named by Property.
					gvc.CellTemplate = TemplateGenerator.CreateDataTemplate(() =>
					{
						TextBlock txt = new TextBlock { TextAlignment = thisData.Alignment};
						var binding = new Binding(thisData.Property);
						binding.Mode = BindingMode.OneWay;
						txt.SetBinding(TextBlock.TextProperty, binding);
						return txt;
					});
					gvc.Header = data.Name;
					// UseLargeSizeMap[lv] throws KeyNotFoundException unless lv was first passed
					// to SetupListView.
					gvc.Width = UseLargeSizeMap[lv] ? data.LargeWidth : data.SmallWidth;

					gView.Columns.Add(gvc);

					((System.ComponentModel.INotifyPropertyChanged)gvc).PropertyChanged += (object sender, System.ComponentModel.PropertyChangedEventArgs e) => {
						// A resize stores the new width under the size this view uses, so a view
						// on small widths never alters the large ones.
						if (e.PropertyName == "ActualWidth") {
							if (UseLargeSizeMap[lv])
								thisData.LargeWidth = gvc.ActualWidth;
							else
								thisData.SmallWidth = gvc.ActualWidth;
						

							// Each change pushes the save back by 250 ms, so a drag that fires
							// many width changes writes the file once, 250 ms after the last one.
							if (_timer == null)
								_timer = new Timer(OnTimer, null, 250, System.Threading.Timeout.Infinite);
							else
								_timer.Change(250, -1);
						}
					};
				}
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread, as System.Threading.Timer callbacks do.
		/// </summary>
		private static void OnTimer(object state) {
			UpdatePreferenceFile();
		}

		public static void HandleColumnReorder(object sender, ListView listView, NotifyCollectionChangedEventArgs e) {
			GridViewColumnCollection gvcc = (GridViewColumnCollection)sender;

			// Only Move is handled; RefreshList's Clear and Add raise Reset and Add, so rebuilding
			// the other views does not lead back here.
			if(e.Action == NotifyCollectionChangedAction.Move) {
				int oldIndex = e.OldStartingIndex;
				int newIndex = e.NewStartingIndex;

				// Grid positions count only the visible columns, so they are mapped to their entries
				// in Columns. The entry is moved so that the order of Columns matches the new grid
				// order, and every entry is renumbered so the saved indices keep that order.
				List<ColumnData> visible = Columns.FindAll(c => c.Visible);
				// For example, with Columns ordered Title, Artists, Signatures (hidden), Albums, a
				// move from grid position 2 to 0 maps to Albums at Columns index 3 and Title at
				// index 0.
				CommonUtils.Move(Columns, Columns.IndexOf(visible[oldIndex]), Columns.IndexOf(visible[newIndex]));
				for (int i = 0; i < Columns.Count; i++)
					Columns[i].Index = i;
				// Saved at once rather than through the timer.
				UpdatePreferenceFile();

				// The view the header was dragged in already shows the new order, so only the
				// others are rebuilt.
				foreach (ListView lv in ListViews) {
					if (lv != listView)
						RefreshList(lv);
				}
			}
		}

		/// <summary>
		/// Writes every ColumnMap entry, hidden ones included, under the keys readColumns reads;
		/// nothing is written if Open returns false.
		/// </summary>
		public static void UpdatePreferenceFile() {
			PreferenceDocument doc = new PreferenceDocument(PREF_FILE);
			if (doc.Open(true)) {
				foreach (KeyValuePair<string, ColumnData> data in ColumnMap) {
					doc.PutValue<string>(data.Key + "_name", data.Value.Name);
					doc.PutValue<int>(data.Key + "_index", data.Value.Index);
					doc.PutValue<double>(data.Key + "_largewidth", data.Value.LargeWidth);
					doc.PutValue<double>(data.Key + "_smallwidth", data.Value.SmallWidth);
					doc.PutValue<string>(data.Key + "_property", data.Value.Property);
					doc.PutValue<int>(data.Key + "_alignment", (int) data.Value.Alignment);
					doc.PutValue<bool>(data.Key + "_visible", data.Value.Visible);
				}
				doc.Commit();
			}
		}


		public static class TemplateGenerator
		{
			/// <summary>
			/// The visual tree is one _TemplateGeneratorControl carrying factory; each instance
			/// calls factory, so every use of the template gets new content instead of a shared
			/// element.
			/// </summary>
			public static DataTemplate CreateDataTemplate(Func<object> factory)
			{
				if (factory == null)
					throw new ArgumentNullException("factory");

				FrameworkElementFactory view;
				view = new FrameworkElementFactory(typeof(_TemplateGeneratorControl));
				view.SetValue(_TemplateGeneratorControl.FactoryProperty, factory);
				return new DataTemplate(typeof(DependencyObject))
				{
					VisualTree = view
				};
			}

			/// <summary>
			/// Same scheme as CreateDataTemplate, but targeting controlType.
			/// </summary>
			public static ControlTemplate CreateControlTemplate(Type controlType, Func<object> factory)
			{
				if (controlType == null)
					throw new ArgumentNullException("controlType");
				if (factory == null)
					throw new ArgumentNullException("factory");

				FrameworkElementFactory view;
				view = new FrameworkElementFactory(typeof(_TemplateGeneratorControl));
				view.SetValue(_TemplateGeneratorControl.FactoryProperty, factory);
				return new ControlTemplate(controlType)
				{
					VisualTree = view
				};
			}

			private sealed class _TemplateGeneratorControl : ContentControl
			{
				internal static readonly DependencyProperty FactoryProperty =
					DependencyProperty.Register("Factory", typeof(Func<object>),
						typeof(_TemplateGeneratorControl),
						new PropertyMetadata(null, _FactoryChanged));

				/// <summary>
				/// Runs when the template sets Factory on a new instance; the default is null, so
				/// that first set counts as a change and the content is created then.
				/// </summary>
				private static void _FactoryChanged(DependencyObject instance, DependencyPropertyChangedEventArgs args)
				{
					var control = (_TemplateGeneratorControl)instance;
					var factory = (Func<object>)args.NewValue;

					control.Content = factory();
				}
			}
		}
	}
}
