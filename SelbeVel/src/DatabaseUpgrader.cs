/*
 * Brings an older SQLite schema up to the current layout by running, in ascending order, every
 * migration step whose version threshold is above the stored old version. Upgrade covers
 * thresholds 43 to 60 and first passes anything below 43 to checkOldVersions, which calls the
 * larger helpers: the version-22 rebuild, the annotation conversions and the byte-order repair.
 * Many steps add one column inside a try that swallows the error, so a column that already exists
 * is skipped quietly. Table rebuilds copy rows into a temporary backup, drop and recreate the
 * table, then copy the rows back. Several steps read columns or tables that earlier steps created,
 * so their order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelbeVel
{
	/// <summary>
	/// This class is used to upgrade older versions of the database to newer versions 
	/// </summary>
	public class DatabaseUpgrader
	{
		/// <summary>
		/// Spliced as text into the DEFAULT clause of the Links Radius column that
		/// CreateNewLinksTable creates, so the DDL ends in "Radius INTEGER DEFAULT 28".
		/// </summary>
		public static string DEFAULT_RADIUS_SIZE = 28.ToString();

        /// <summary>
		/// Upgrades the database from the old version to the current version.
		/// </summary>
		/// <param name="db">Db.</param>
		public static bool Upgrade(SQLiteDatabase db, int oldVersion, int newVersion, DatabaseManager manager)
		{
			// Steps are cumulative: each if compares oldVersion with its own threshold. A database
			// at version 45 runs the blocks for 46, 47, 49, 50, 54, 55, 56, 57, 58 and 60 in that
			// order, while one at 59 runs only the block for 60.
			bool success = true;

			if (oldVersion < 43)
			{
				// Everything below version 43 runs first, before the File column is added, so the
				// older rebuilds work on the schema they expect. Its result seeds success, and
				// later blocks can only clear it.
				success = checkOldVersions(db, oldVersion, newVersion, manager);

				try 
				{
                	// ALTER TABLE ADD COLUMN throws when the column already exists, and the empty
                	// catch turns that into a no-op. This lets a partly applied upgrade run again
                	// without stopping, and the same pattern repeats for every column added below.
                	db.ExecSQL("ALTER TABLE SmartButtons ADD COLUMN File VARCHAR(255) DEFAULT ''");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 44)
			{
				try 
				{
                	db.ExecSQL("ALTER TABLE SmartButtons ADD COLUMN Size INTEGER DEFAULT 1");
				} 
				catch (Exception) 
				{
				}
			}

			// fix paths so they aren't full paths
			if (oldVersion < 46)
			{
				// Rewrites the absolute paths stored in Files.Path and AudioFiles.File as paths
				// relative to the storage directory, all in one transaction. Either both tables
				// are rewritten, or on any exception the transaction ends without being marked
				// successful and success becomes false.
				db.BeginTransaction();

				try 
				{
					// StorageDir is read once per pass, and its length is the number of leading
					// characters cut from each matching path.
					string rootPath = manager.StorageDir;
					int length = rootPath.Length;

					ContentValues cv = new ContentValues();
					using (Cursor fileRows = db.Query("Files", new string[] { "Id", "Path" }, null, null, null, null, null, null))
					{
						if (fileRows.MoveToFirst())
						{
							do
							{
								string path = fileRows.GetString(1);

								if (path.StartsWith(rootPath))
								{
									// Only the storage-root prefix is cut, and backslashes become
									// forward slashes. For a root "/data/store", the value
									// "/data/store\songs\a.pdf" becomes "/songs/a.pdf" and keeps
									// its leading separator. Rows that don't start with the root
									// are left as they are.
									path = path.Substring(length).Replace ('\\', '/');
								
									int id = fileRows.GetInt(0);
									cv.Put("Path", path);
									// Each matching row is updated by its Id while the cursor over
									// the same table is still open. cv holds only the Path key, so
									// reusing it for each row simply overwrites the previous
									// value.
									db.Update("Files", cv, "Id = ?", new string[] { id.ToString() } );
								}

							} while (fileRows.MoveToNext());
						}
					}

					// A fresh ContentValues keeps the Path key from the Files pass out of the
					// AudioFiles update, which must set only File.
					cv = new ContentValues();
					using (Cursor audioRows = db.Query("AudioFiles", new string[] { "Id", "File" }, null, null, null, null, null, null))
					{
						if (audioRows.MoveToFirst())
						{
							do
							{
								string path = audioRows.GetString(1);

								if (path.StartsWith(rootPath))
								{
									path = path.Substring(length).Replace ('\\', '/');

									int id = audioRows.GetInt(0);
									cv.Put("File", path);
									db.Update("AudioFiles", cv, "Id = ?", new string[] { id.ToString() } );
								}
							} while (audioRows.MoveToNext());
						}
					}

					// Marking the transaction successful before EndTransaction commits the
					// rewrites of both tables together.
					db.SetTransactionSuccessful();
					db.EndTransaction();
				}
				catch (Exception)
				{
					// Any exception, such as a null path making StartsWith throw, ends the
					// transaction without marking it successful and reports failure. The later
					// version blocks still run.
					db.EndTransaction();
					success = false;
				}
			}

			// fix paths so they aren't full paths
			if (oldVersion < 47)
			{
				// The same rewrite runs again for databases below 47. On a database that went
				// through the 46 block, only paths that still begin with the storage directory
				// change, so rows that are already relative are skipped.
				db.BeginTransaction();

				try 
				{
					string rootPath = manager.StorageDir;
					int length = rootPath.Length;

					ContentValues cv = new ContentValues();
					using (Cursor fileRows = db.Query("Files", new string[] { "Id", "Path" }, null, null, null, null, null, null))
					{
						if (fileRows.MoveToFirst())
						{
							do
							{
								string path = fileRows.GetString(1);

								if (path.StartsWith(rootPath))
								{
									path = path.Substring(length).Replace ('\\', '/');

									int id = fileRows.GetInt(0);
									cv.Put("Path", path);
									db.Update("Files", cv, "Id = ?", new string[] { id.ToString() } );
								}

							} while (fileRows.MoveToNext());
						}
					}

					cv = new ContentValues();
					using (Cursor audioRows = db.Query("AudioFiles", new string[] { "Id", "File" }, null, null, null, null, null, null))
					{
						if (audioRows.MoveToFirst())
						{
							do
							{
								string path = audioRows.GetString(1);

								if (path.StartsWith(rootPath))
								{
									path = path.Substring(length).Replace ('\\', '/');

									int id = audioRows.GetInt(0);
									cv.Put("File", path);
									db.Update("AudioFiles", cv, "Id = ?", new string[] { id.ToString() } );
								}
							} while (audioRows.MoveToNext());
						}
					}

					db.SetTransactionSuccessful();
					db.EndTransaction();
				}
				catch (Exception)
				{
					db.EndTransaction();
					success = false;
				}
			}

			if (oldVersion < 49)
			{
				try 
				{
					// PitchShift and TempoSpeed have separate tries, so one existing column
					// doesn't stop the other from being added.
					db.ExecSQL("ALTER TABLE AudioFiles ADD COLUMN PitchShift INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}

				try 
				{
					db.ExecSQL("ALTER TABLE AudioFiles ADD COLUMN TempoSpeed FLOAT DEFAULT 1.0");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 50)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE Songs ADD COLUMN SongId INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}    
			}

			// Each column gets its own try, so a table that lacks the column, or already has it,
			// doesn't prevent the other eight additions.
			if (oldVersion < 54)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE MIDI ADD COLUMN InputPort VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE MIDI ADD COLUMN OutputPort VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE SmartButtonMIDI ADD COLUMN OutputPort VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE BatchMidiAction ADD COLUMN InputPort VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE TextDisplaySettings ADD COLUMN RTL INTEGER DEFAULT 0");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE MIDI ADD COLUMN Label VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE BatchMIDI ADD COLUMN Label VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE SmartButtonMIDI ADD COLUMN Label VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
				try 
				{
					db.ExecSQL("ALTER TABLE BatchMidiAction ADD COLUMN Label VARCHAR(255) DEFAULT ''");  
				} 
				catch (Exception) 
				{
				}    
			}

			if (oldVersion < 55)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE TextDisplaySettings ADD COLUMN UseSharps INTEGER DEFAULT 0");  
				} 
				catch (Exception) 
				{
				}    
			}

			if (oldVersion < 56)
			{
				// extra bitmaps is no longer used
				try 
				{
					// Dropping a table that is already gone throws, and the empty catch absorbs
					// that.
					db.ExecSQL("DROP TABLE ExtraBitmaps");  
				} 
				catch (Exception) 
				{
				}    

				// These two conversions are not wrapped in a try, so an exception from either one
				// leaves Upgrade by throwing rather than through success. UpdatePenStrokes runs on
				// the tables UpdateAnnotationsTable has just rebuilt. It also reads
				// AnnotationPoints, which SwitchAnnotationPoints filled for databases below 41.
				UpdateAnnotationsTable(db, manager);
				UpdatePenStrokes(db);

				try 
				{
					db.ExecSQL("ALTER TABLE Files ADD COLUMN SourceFilePageCount INTEGER DEFAULT 0");  
				} 
				catch (Exception) 
				{
				}    
			}

			if (oldVersion < 57)
			{
				try 
				{
					// Links and SmartButtons each get Version in a separate try, starting at 0 for
					// every existing row.
					db.ExecSQL("ALTER TABLE Links ADD COLUMN Version INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}

				try 
				{
					db.ExecSQL("ALTER TABLE SmartButtons ADD COLUMN Version INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 58)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE TextboxAnnotations ADD COLUMN LineSpacing FLOAT DEFAULT 1");
				} 
				catch (Exception) 
				{
				}

                // Runs after the version-56 rebuild, which created SourcePageWidth and
                // SourcePageHeight as INTEGER. This pass rebuilds AnnotationsBase again so that
                // both columns become FLOAT.
                SwitchAnnotationSourceFields(db);
			}

			if (oldVersion < 60)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE Files ADD COLUMN FileHash INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}

				try 
				{
					db.ExecSQL("ALTER TABLE AudioFiles ADD COLUMN AudioFileHash INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}
			}

			// True unless checkOldVersions reported a failure or a path-rewrite transaction threw.
			// The column additions made directly in this method never affect it.
			return success;
		}

        /// <summary>
        /// Perform the upgrades for older database versions
        /// </summary>
        /// <param name="oldVersion">Old version.</param>
        protected static bool checkOldVersions(SQLiteDatabase db, int oldVersion, int newVersion, DatabaseManager manager)
        {
			// Handles every threshold from 17 to 42 and is called by Upgrade only when oldVersion
			// is below 43. As in Upgrade, each block runs when oldVersion is below its threshold,
			// in ascending order.
			bool success = true;

			// Sharpen and SharpenLevel must exist before the version-22 rebuild, because
			// CreateNewSongsTable22 selects both columns from the old Songs table.
			if (oldVersion < 17)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE Songs ADD COLUMN Sharpen INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 18)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE Songs ADD COLUMN SharpenLevel INTEGER DEFAULT 4");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 22)
			{
				// success is assigned here and narrowed later only by the &= of the version-35
				// step. The method therefore returns false if either the version-22 conversion or
				// the group sort columns fail.
				success = UpgradeTo22(db, manager, oldVersion);
			}

			if (oldVersion < 23)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE TextDisplaySettings ADD COLUMN Encoding INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 24)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE Setlists ADD COLUMN SortBy INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 25)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE Songs ADD COLUMN Keywords VARCHAR(255) DEFAULT ''");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 27)
			{
				try 
				{
					float density = DisplayConfig.Density;
                    // The column default is the device density at upgrade time, written as text
                    // into the DDL, so every existing row takes that density.
                    db.ExecSQL("ALTER TABLE TextboxAnnotations ADD COLUMN Density FLOAT DEFAULT " + density.ToString());
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 28)
			{
				try 
				{
					// Rebuilds the text annotation table and renames it along the way. Any
					// exception, including one from the rebuild's unguarded statements, is
					// swallowed here.
					FixTextAnnotationTable(db);
				}
				catch (Exception)
				{
				}
			}

			if (oldVersion < 29)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE AudioFiles ADD COLUMN Volume FLOAT DEFAULT 0.75");
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 30)
			{
				try
				{
					// First builds, for each song, the set of absolute page indices covered by its
					// PDF files. It then rescales crop, annotation base, link and per-page zoom
					// values for songs that have any PDF. Per-row errors skip that row. An error
					// outside those inner tries skips SetTransactionSuccessful, and finally always
					// ends the transaction.
					db.BeginTransaction();

					SparseIntArray skip = new SparseIntArray();
					// keep track of those blacklisted pages for cropping
					SparseArray<SparseBooleanArray> customMap = new SparseArray<SparseBooleanArray>();

					// first update the page count to take into account the use of custom page sequences
					using (Cursor c = db.Query("Files", new string[] { "SongId", "PageOrder", "Type" }, null, null, null, null, "Id", null))
					{
						if (c.MoveToFirst())
						{
							do
							{
								// PDF files
								if (c.GetInt(2) == 1)
								{
									int songId = c.GetInt(0);
									string pageOrder = c.GetString(1);
					
									// skip holds each song's running page total across its PDF
									// rows, in Id order. flags marks every page index from that
									// total onward. Example: if the first PDF of song 5 reports 3
									// pages and its total starts at 0, pages 0 to 2 are flagged
									// and the total becomes 3. A second PDF of 2 pages then flags
									// pages 3 and 4.
									int currentTotal = skip.Get(songId);
									CustomPageOrder b = new CustomPageOrder(pageOrder);
									int pages = b.PageCount;

									// track blacklisted pages
									SparseBooleanArray flags = customMap.Get(songId, null);
									if (flags == null)
									{
										flags = new SparseBooleanArray();
										customMap[songId] = flags;
									}

									for (int p = 0; p < pages; p++)
									{
										flags[p + currentTotal] = true;
									}

									currentTotal += pages;
									skip.Put(songId, currentTotal);
								}
							}
							while (c.MoveToNext());
						}
					}
					
					// Crop rows are rescaled only when their page index is flagged for their song.
					// A song with no PDF row has no map, so its crops are skipped.
					using (Cursor c = db.Query("Crop", new string[] { "Id", "Left", "Top", "Right", "Bottom", "Page", "SongId" }, null, null, null, null, null, null))
					{
						// update the crop table to take into account the dropping in annotation pixel density
						if (c.MoveToFirst())
						{
							ContentValues cv = new ContentValues();

							do
							{
								try 
								{
									int songId = c.GetInt(6);
									
									// check if custom page order exists for this song
									SparseBooleanArray map = customMap.Get(songId, null);
									// continue inside a do-while jumps to the MoveToNext test, so
									// skipping a row still advances the cursor. The same holds for
									// every skip and every catch in these four loops.
									if (map == null)
										continue;

									int page = c.GetInt(5);
									// if the custom page order was skipped... it is blacklisted and requires cropping
									if (map.Get(page, false))
									{
										// Edges shrink by 0.45 and are truncated to int: a Left of
										// 200 becomes 90, and 33 becomes 14.
										cv.Put("Left", (int)(c.GetInt(1) * 0.45f));
										cv.Put("Top", (int)(c.GetInt(2) * 0.45f));
										cv.Put("Right", (int)(c.GetInt(3) * 0.45f));
										cv.Put("Bottom", (int)(c.GetInt(4) * 0.45f));
										
										db.Update("Crop", cv, "Id = ?", new string[] { c.GetInt(0).ToString() });
									}
								}
								catch (Exception)
								{
									continue;
								}
							}
							while (c.MoveToNext());
						}
					}
				
					using (Cursor c = db.Query("AnnotationsBase", new string[] { "Id", "Zoom", "ZoomY", "SongId" }, null, null, null, null, null, null))
					{
						// update base annotations to take into account the dropping in annotation pixel density
						if (c.MoveToFirst())
						{
							ContentValues cv = new ContentValues();

							do
							{
								try 
								{
									int songId = c.GetInt(3);
									
									// check if custom page order exists for this song
									SparseBooleanArray map = customMap.Get(songId, null);
									if (map == null)
										continue;

									// Zoom values grow by 2.2222223, close to 1/0.45, so they move
									// the opposite way to the crop edges: a Zoom of 1.5 becomes
									// about 3.33. Unlike crops, every base row of a song that has
									// a map is scaled, whatever its page.
									cv.Put("Zoom", c.GetFloat(1) * 2.2222223f);
									cv.Put("ZoomY", c.GetFloat(2) * 2.2222223f);
									
									db.Update("AnnotationsBase", cv, "Id = ?", new string[] { c.GetInt(0).ToString() });
								}
								catch (Exception)
								{
									continue;
								}
							}
							while (c.MoveToNext());
						}
					}

					using (Cursor c = db.Query("Links", new string[] { "Id", "ZoomXStart", "ZoomYStart", "ZoomXEnd", "ZoomYEnd", "SongId" }, null, null, null, null, null, null))
					{
						// update base's links pixel density
						if (c.MoveToFirst())
						{
							ContentValues cv = new ContentValues();

							do
							{
								try 
								{
									int songId = c.GetInt(5);
									
									// check if custom page order exists for this song
									SparseBooleanArray map = customMap.Get(songId, null);
									if (map == null)
										continue;
									
									// All four link zooms take the same factor as the annotation
									// base, again for every link of a song that has a map.
									cv.Put("ZoomXStart", c.GetFloat(1) * 2.2222223f);
									cv.Put("ZoomYStart", c.GetFloat(2) * 2.2222223f);
									cv.Put("ZoomXEnd", c.GetFloat(3) * 2.2222223f);
									cv.Put("ZoomYEnd", c.GetFloat(4) * 2.2222223f);
									
									db.Update("Links", cv, "Id = ?", new string[] { c.GetInt(0).ToString() });
								}
								catch (Exception)
								{
									continue;
								}
							}
							while (c.MoveToNext());
						}
					}
                    
					using (Cursor c = db.Query("ZoomPerPage", new string[] { "Id", "FirstHalfY", "SecondHalfY", "SongId" }, null, null, null, null, null, null))
					{
						// update zoom per page pixel density
						if (c.MoveToFirst())
						{
							ContentValues cv = new ContentValues();

							do
							{
								try 
								{
									int songId = c.GetInt(3);
									
									// check if custom page order exists for this song
									SparseBooleanArray map = customMap.Get(songId, null);
									if (map == null)
										continue;
									
									// The integer split positions are scaled and then truncated,
									// so 100 becomes 222.
									cv.Put("FirstHalfY", (int)(c.GetInt(1) * 2.2222223f));
									cv.Put("SecondHalfY", (int)(c.GetInt(2) * 2.2222223f));
									
									db.Update("ZoomPerPage", cv, "Id = ?", new string[] { c.GetInt(0).ToString() });
								}
								catch (Exception)
								{
									continue;
								}
							}
							while (c.MoveToNext());
						}
					}

					// Reached only if no exception escaped the four passes. The finally below ends
					// the transaction either way.
					db.SetTransactionSuccessful();
				}
				catch (Exception)
				{
					// no big deal
				}
				finally 
				{
					db.EndTransaction();
				}
			}

			if (oldVersion < 31)
			{
				try 
				{
					db.ExecSQL("ALTER TABLE TextDisplaySettings ADD COLUMN TransposeKey INTEGER DEFAULT 0");
				} 
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 32)
			{
				try 
				{
					// Both columns share one try, so if TabSize already exists, the ChorusSize
					// ALTER is never attempted.
					db.ExecSQL("ALTER TABLE TextDisplaySettings ADD COLUMN TabSize INTEGER DEFAULT " + TextConfig.TabSize.ToString());
					db.ExecSQL("ALTER TABLE TextDisplaySettings ADD COLUMN ChorusSize INTEGER DEFAULT " + TextConfig.ChorusSize.ToString());
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 33)
			{
				try
				{
					// FixKeys shifts the stored key indices down by one. Its failure is ignored,
					// and AddSortFields runs regardless, with its own guard for each table.
					FixKeys(db);
				}
				catch (Exception)
				{
					// non fatal error
				}
				
				AddSortFields(db);
			}

			if (oldVersion < 34)
			{
				// fix song DB (moved notes and added auto start audio)
				try
				{
					db.ExecSQL("ALTER TABLE Songs ADD COLUMN AutoStartAudio INTEGER DEFAULT 0");
				}
				catch (Exception) 
				{
				}
				
				try
				{
					// MoveNotes reads ExtraData.AutoStartAudio, which the version-22 step added,
					// and copies it into the Songs column added just above. The ALTER must
					// therefore come first.
					MoveNotes(db);
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 35)
			{
				// &= keeps any earlier false from the version-22 step.
				success &= AddGroupSortFields(db);
			}

			if (oldVersion < 36)
			{
				try
				{
					long currentTime = TimeUtils.GetCurrentTimeAsMillis();
					// For a database below 35, AddGroupSortFields has already added these
					// Bookmarks columns. These ALTERs then throw, and the catch ignores that.
					db.ExecSQL("ALTER TABLE Bookmarks ADD COLUMN DateCreated INTEGER DEFAULT " + currentTime.ToString());
					db.ExecSQL("ALTER TABLE Bookmarks ADD COLUMN LastModified INTEGER DEFAULT " + currentTime.ToString());
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 37)
			{
				try
				{
					db.ExecSQL("ALTER TABLE AudioFiles ADD COLUMN Artist VARCHAR(255) DEFAULT ''");
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 39)
			{
				try
				{
					// The default text size comes from the display configuration at upgrade time,
					// and both statements share one try.
					db.ExecSQL("ALTER TABLE SongNotes ADD COLUMN TextSize INTEGER DEFAULT " + DisplayConfig.SongNotesTextSize.ToString());
					db.ExecSQL("ALTER TABLE SetlistSongNotes ADD COLUMN TextSize INTEGER DEFAULT " + DisplayConfig.SongNotesTextSize.ToString());
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 40)
			{
				try 
				{
					// All three columns share one try, so once SendMSB exists, the other two are
					// not attempted on a rerun.
					db.ExecSQL("ALTER TABLE MIDI ADD COLUMN SendMSB INTEGER DEFAULT 1");
					db.ExecSQL("ALTER TABLE MIDI ADD COLUMN SendLSB INTEGER DEFAULT 1");
					db.ExecSQL("ALTER TABLE MIDI ADD COLUMN SendValue INTEGER DEFAULT 1");
				}
				catch (Exception) 
				{
				}
			}

			if (oldVersion < 42)
			{
				// Records whether moving points out of AnnotationPath threw. It is passed as the
				// tableExisted argument of UpdateAnnPointEndianness, where false makes every row
				// be rewritten.
				bool missingAnnPoints = false;

				// move annotation points into blobs
				if (oldVersion < 41)
				{
					try
					{
						SwitchAnnotationPoints(db);
					}
					catch (Exception)
					{
						missingAnnPoints = true;
					}
				}

				try
				{
					// Runs for any database below 42, including one whose points were already
					// stored as blobs at version 41.
					UpdateAnnPointEndianness(db, missingAnnPoints);
				}
				catch (Exception) 
				{
				}
			}

			return success;
        }

		/// <summary>
		/// This was a problem with databases originally built on an ARM device then taken to an x86 tablet.  Because of this the annotations
		/// are all messed up.  This code fixes it be swapping the bytes around so the blobs are in the correct endian order.
		/// </summary>
		/// <param name="db">Db.</param>
		protected static void UpdateAnnPointEndianness(SQLiteDatabase db, bool tableExisted)
		{
			// get one file row from base
			bool seemsBroken = false;
			// Byte-swaps every stored coordinate, but only when the Files row with the smallest Id
			// has a Path starting with "/". The query orders by Id with a limit of one to get that
			// row. If there is no such row, the path is relative, or the probe throws, the method
			// returns before touching AnnotationPoints. The probe cursor is closed whenever it was
			// opened.
			Cursor test = null;
			try 
			{
				test = db.Query("Files", new string[] { "Path" }, null, null, null, null, "Id", "1");
				if (test.MoveToFirst()) 
				{
					try 
					{
						if (test.GetString(0).StartsWith("/"))
						{
							seemsBroken = true;
						}
						else
						{
							seemsBroken = false;
						}
					}
					catch (Exception) 
					{
					}
				}
			} 
			catch (Exception) 
			{
			}

			if (test != null)
			{
				test.Close();
			}

			if (!seemsBroken)
			{
				return;
			}

			// Reads every point blob in Id order and rewrites the blobs inside one transaction,
			// which is marked successful even if some rows threw.
			Cursor cursor = db.Query("AnnotationPoints", new string[] { "Id", "Points" }, null, null, null, null, "Id", null);
			
			db.BeginTransaction();
			
			ContentValues cv = new ContentValues();

			bool atleastOneBad = false;
			if (cursor.MoveToFirst()) 
			{
				do 
				{
					try 
					{
						int id = cursor.GetInt(0);
						byte[] blob = cursor.GetBlob(1);
						
						byte[] tmp = new byte[sizeof(double)];
						
						using (MemoryStream outByteArray = new MemoryStream(blob.Length))
						{
							using (System.IO.BinaryWriter outData = new System.IO.BinaryWriter(outByteArray))
							{
								using (MemoryStream inByteArray = new MemoryStream(blob))
								{
									// Each pass consumes 16 bytes, two doubles, and reverses each
									// 8-byte group in place: bytes 01 02 ... 08 come out as 08 07
									// ... 01. A 48-byte blob of three points takes three passes.
									for (int i = 0; i < blob.Length; i += (2 * sizeof(double)))
									{
										inByteArray.Read(tmp, 0, tmp.Length);
										Array.Reverse(tmp);
										outData.Write(tmp);

										inByteArray.Read(tmp, 0, tmp.Length);
										Array.Reverse(tmp);
										outData.Write(tmp);
									}
								}
							}

							blob = outByteArray.ToArray();
						}
						
						// With tableExisted false, every converted blob is written back. With it
						// true, conversions are written only after some earlier row threw, so the
						// rows before the first failure, and the failing row itself, keep their
						// bytes.
						if (!tableExisted || atleastOneBad)
						{
							cv.Put("Points", blob);
							db.Update("AnnotationPoints", cv, "Id = ?", new string[] { id.ToString() });
						}
					} 
					catch (Exception) 
					{
						// set this flag to true to trigger a complete fix if something messed up and we need to swap endianness on all annotations
						atleastOneBad = true;
						// continue in the do-while still reaches MoveToNext, so one bad row
						// doesn't stop the loop.
						continue;
					}
					
				} while (cursor.MoveToNext());
			}
			
			cursor.Close();
			
			db.SetTransactionSuccessful();
			db.EndTransaction();
		}

		/// <summary>
		/// Migrate point data from AnnotationPath to AnnotationPoints
		/// </summary>
		/// <param name="db">Db.</param>
		protected static void SwitchAnnotationPoints(SQLiteDatabase db)
		{
			// For each AnnotationsBase row, packs that annotation's AnnotationPath points, in Id
			// order, into one AnnotationPoints row, then drops AnnotationPath. An exception leaves
			// AnnotationPath in place and propagates to the caller, which records it in
			// missingAnnPoints.
			using (Cursor ca = db.Query("AnnotationsBase", new string[] { "Id" }, null, null, null, null, null, null))
			{
				if (ca.MoveToFirst()) 
				{
					do 
					{
						int annId = ca.GetInt(0);
						
						// for each annotation base, get all the points
						using (Cursor cp = db.Query("AnnotationPath", new string[] { "PointX", "PointY" }, "AnnotationId = ?", new string[] { annId.ToString() }, null, null, "Id", null))
						{
							using (MemoryStream outByteArray = new MemoryStream(1200))
							{
                                byte[] blob;
                                ContentValues cv;
                                using (System.IO.BinaryWriter outData = new System.IO.BinaryWriter(outByteArray))
                                {
                                    if (cp.MoveToFirst())
                                    {
                                        do
                                        {
                                            // Each point is written as X then Y, eight bytes each,
                                            // through BinaryWriter, which writes doubles in
                                            // little-endian order.
                                            outData.Write(cp.GetDouble(0));
                                            outData.Write(cp.GetDouble(1));
                                        }
                                        while (cp.MoveToNext());
                                    }
                                }

                                blob = outByteArray.ToArray();

                                cv = new ContentValues();
                                cv.Put("AnnotationId", annId);
                                cv.Put("Points", blob);
                                // Count is the number of doubles, two per point: three points give
                                // a 48-byte blob and a Count of 6. A base with no path rows still
                                // gets a row, with an empty blob and a Count of 0.
                                cv.Put("Count", blob.Length / sizeof(double));
                                db.Insert("AnnotationPoints", null, cv);
                            }
						}
					}
					while (ca.MoveToNext());
				}
			}
			
			// destroy old table now
			db.ExecSQL("DROP TABLE AnnotationPath");
		}

		/// <summary>
		/// These are new columns, so no info to move
		/// </summary>
		/// <param name="db">DB.</param>
		protected static bool AddGroupSortFields(SQLiteDatabase db)
		{
			// Adds Ascending, DateCreated and LastModified to each group table named by the column
			// lists. Each table has its own try, so a table that already has these columns is
			// skipped. The Bookmarks additions sit outside that inner try, so if either of them
			// throws, the method returns false.
			try
			{
				long currentTime = TimeUtils.GetCurrentTimeAsMillis();
				DbColumnList[] lists = new DbColumnList[] 
				{
					Setlist._dbList,
					Collection._dbList,
					Artist._dbList,
					Album._dbList,
					Genre._dbList,
					Key._dbList,
					SourceType._dbList,
					CustomGroup._dbList,
					Composer._dbList,
					Signature._dbList,
					Year._dbList
				};
				
				foreach (DbColumnList list in lists)
				{
					try 
					{
						// If Ascending already exists, the first ALTER throws and the two date
						// columns of that table are not attempted.
						db.ExecSQL("ALTER TABLE " + list.GROUP_TABLE + " ADD COLUMN Ascending INTEGER DEFAULT 1");
						db.ExecSQL("ALTER TABLE " + list.GROUP_TABLE + " ADD COLUMN DateCreated INTEGER DEFAULT " + currentTime.ToString());
						db.ExecSQL("ALTER TABLE " + list.GROUP_TABLE + " ADD COLUMN LastModified INTEGER DEFAULT " + currentTime.ToString());
					} 
					catch (Exception) 
					{
					}
				}
				
				// Concatenating currentTime makes both columns default to the upgrade time in
				// milliseconds, so every existing row gets that timestamp.
				db.ExecSQL("ALTER TABLE Bookmarks ADD COLUMN DateCreated INTEGER DEFAULT " + currentTime);
				db.ExecSQL("ALTER TABLE Bookmarks ADD COLUMN LastModified INTEGER DEFAULT " + currentTime);
			}
			catch (Exception) 
			{
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Move song notes
		/// </summary>
		/// <param name="db">Db.</param>
		protected static void MoveNotes(SQLiteDatabase db) 
		{
			// Moves each ExtraData row's notes into a new SongNotes row and its AutoStartAudio
			// flag onto the song, then drops ExtraData. All of this happens in one transaction,
			// marked successful even if individual rows threw.
			db.BeginTransaction();

			Cursor c = db.Query("ExtraData", new string[] { "SongId", "Notes", "AutoStartAudio" }, null, null, null, null, null, null);
			
			if (c.MoveToFirst()) 
			{
				do 
				{
					try 
					{
						int id = c.GetInt(0);
						string notes = c.GetString(1);
						
						// A null note becomes an empty string, so the SongNotes row always has
						// text.
						if (notes == null)
							notes = "";
						
						ContentValues cv = new ContentValues();
						cv.Put("SongId", id);
						cv.Put("DisplayTime", 0);
						cv.Put("ShowNotesOnLoad", 0);
						cv.Put("Notes", notes);
						db.Insert("SongNotes", null, cv);

						// move autostart setting here
						cv.Clear();
						// The Clear above keeps the SongNotes keys out of the Songs update. That
						// update sets only AutoStartAudio, on the row whose Id is the ExtraData
						// SongId.
						cv.Put("AutoStartAudio", c.GetInt(2));
						db.Update("Songs", cv, "Id = ?", new string[] { id.ToString() });
					}
					catch (Exception) 
					{
						// do nothing
					}
				} 
				while (c.MoveToNext());
			}

			db.ExecSQL("DROP TABLE ExtraData");
			
			db.SetTransactionSuccessful();
			db.EndTransaction();
		}

		/// <summary>
		/// Fixes the key stored in the textmode settings.  These should be indices into an array of keys, but some of the keys may be null
		/// at the later indices.  The app originally saved a -1 if the key is null, but then some of them were saved as 0 which is incorrect.
		/// this fixes that.
		/// </summary>
		/// <param name="db">Db.</param>
		protected static void FixKeys(SQLiteDatabase db)
		{
			// Shifts TransposeKey and Key down by one in every TextDisplaySettings row, clamping
			// at zero. The transaction is opened only when there is at least one row. An exception
			// stops the loop, but the rows already updated are still committed.
			Cursor c = db.Query("TextDisplaySettings", new string[] { "Id", "TransposeKey", "Key" }, null, null, null, null, "Id", null);
			
			if (c.MoveToFirst())
			{
				db.BeginTransaction();

				ContentValues cv = new ContentValues();
				
				try 
				{
					do 
					{
						int row = c.GetInt(0);
						int key = c.GetInt(1);
						// Example: a stored 5 becomes 4, while 0 becomes -1 and is clamped back to
						// 0, so stored values 0 and 1 both end up as 0.
						key--;
						
						if (key < 0)
							key = 0;

						int key2 = c.GetInt(2);
						key2--;
						
						if (key2 < 0)
							key2 = 0;
						
						cv.Put("TransposeKey", key);
						cv.Put("Key", key2);
						
						db.Update("TextDisplaySettings", cv, "Id = ?", new string[] { row.ToString() });
					}
					while (c.MoveToNext());
				}
				catch (Exception) 
				{
					// do nothing, non fatal error
				}

				db.SetTransactionSuccessful();
				db.EndTransaction();
			}
			
			c.Close();
		}

		/// <summary>
		/// These are new fields, so we can just try to create them and they shouldn't be to unhappy
		/// </summary>
		/// <param name="db">Db.</param>
		protected static void AddSortFields(SQLiteDatabase db)
		{
			// Each group table gets SortBy in its own try, so a table that already has the column,
			// or doesn't exist, doesn't block the rest.
			try 
			{
				db.ExecSQL("ALTER TABLE Books ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Artists ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Collections ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Composer ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE CustomGroup ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Genres ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Key ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Signature ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE SourceType ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
			
			try 
			{
				db.ExecSQL("ALTER TABLE Years ADD COLUMN SortBy INTEGER DEFAULT 1");
			} 
			catch (Exception) 
			{
			}
		}

		/// <summary>
		/// This is necessary because some devices don't support PRAGMA table_info().
		/// </summary>
		/// <param name="db">Db.</param>
		private static void FixTextAnnotationTable(SQLiteDatabase db)
		{
		    // Rebuilds TextAnnotations as TextboxAnnotations with a Density column. It first works
		    // out where density is stored: a Density column, a DensityFLOAT column, or neither, in
		    // which case it tries to add Density. The name left in density is then the source
		    // column when rows are copied into the backup.
		    string table = "TextAnnotations";
		    string density = "Density";
		    
		    bool addColumn = false;
		    bool success = true;
		    
			try 
			{
				Cursor c = db.Query(table, new string[] { "Density" }, null, null, null, null, null, null);
				
				// if querying Density works, the column already exists
				c.MoveToNext();
				c.Close();
			} 
			catch (Exception) 
			{
				// now try the column name with FLOAT appended
				try 
				{
					// Reached only if selecting Density threw. A DensityFLOAT column, if present,
					// becomes the copy source.
					Cursor c = db.Query(table, new string[] { "Density" + "FLOAT" }, null, null, null, null, null, null);
					
					// if querying this works, copy from that column
					c.MoveToNext();
					density += "FLOAT";
					c.Close();
				}
				catch (Exception) 
				{
					addColumn = true;
				}
			}
			
			float currDensity = DisplayConfig.Density;
			if (addColumn) 
			{
				try 
				{
					// Existing rows get the current device density as their default.
					db.ExecSQL("ALTER TABLE " + table + " ADD COLUMN " + "Density" + " FLOAT DEFAULT " + currDensity.ToString());
				} 
				catch (Exception) 
				{
					success = false;
				}
			}
			
			// copy to temp table because b/c Android bug does not allow properly setting primary key.
			db.ExecSQL("CREATE TEMPORARY TABLE " + table + "_backup" +
						   "(" +
						   "Id INTEGER PRIMARY KEY," +
						   "BaseId INTEGER," +
						   "TextColor INTEGER," +
						   "Text VARCHAR(255)," +
						   "FontFamily INTEGER," +
						   "FontSize INTEGER," +
						   "FontStyle INTEGER," +
						   "FillColor INTEGER," +
						   "BorderColor INTEGER," +
						   "TextAlign INTEGER," +
						   "HasBorder INTEGER," +
						   "BorderWidth INTEGER," +
						   "AutoSize INTEGER," +
						   "Density" + " FLOAT DEFAULT " + currDensity.ToString() +
						   ")");
			
			StringBuilder sb = new StringBuilder();
			sb.Append("INSERT INTO " + table + "_backup" +
						"(" +
						"Id, " +
						"BaseId," +
						"TextColor," +
						"Text," +
						"FontFamily," +
						"FontSize," +
						"FontStyle," +
						"FillColor," +
						"BorderColor," +
						"TextAlign," +
						"HasBorder," +
						"BorderWidth," +
						"AutoSize");
			// When adding the column failed, Density is left out of both column lists, and the
			// backup's default, the current device density, fills it for every row. Example: with
			// a DensityFLOAT column, the statement ends ",Density) SELECT ...,
			// AutoSize,DensityFLOAT FROM TextAnnotations".
			if (success)   
			{
				sb.Append("," + "Density");
			}
			
			sb.Append(") ");
			sb.Append("SELECT Id, BaseId, TextColor, Text, FontFamily, FontSize, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize");
			if (success)  
			{
				sb.Append("," + density);
			}
				
			sb.Append(" FROM " + table);
			
			db.ExecSQL(sb.ToString());
		
			// The old table is dropped, and the rows are copied into TextboxAnnotations, which is
			// created here only if it doesn't already exist, along with an index on BaseId.
			db.ExecSQL("DROP TABLE " + table);
			db.ExecSQL("CREATE TABLE IF NOT EXISTS " + "TextboxAnnotations" + "(Id INTEGER PRIMARY KEY,"
                + "BaseId INTEGER," + "TextColor INTEGER," + "Text VARCHAR(255)," + "FontFamily INTEGER," + "FontSize INTEGER,"
                + "FontStyle INTEGER," + "FillColor INTEGER," + "BorderColor INTEGER," + "TextAlign INTEGER," + "HasBorder INTEGER,"
                + "BorderWidth INTEGER," + "AutoSize INTEGER," + "Density FLOAT)");

            // Density is copied from the backup, which always has a value: either the source
            // column's value or the backup's default.
            db.ExecSQL("INSERT INTO " + "TextboxAnnotations" + "(Id, BaseId, TextColor, Text, FontFamily, FontSize, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize, Density) "
					+ "SELECT Id, BaseId, TextColor, Text, FontFamily, FontSize, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize, Density "
					+ "FROM " + table + "_backup");
			
			db.ExecSQL("DROP TABLE " + table + "_backup");
			
			// add an index on baseId for faster queries
            db.ExecSQL("CREATE INDEX IF NOT EXISTS " + "tb_ann_id_idx" + " ON " + "TextboxAnnotations" + " (" + "BaseId" + ")");
		}
		
		/// <summary>
		/// Creates the new songs table.  Basically this just drops the unused columns from the table for cleanliness, but this requires
		/// more than just a simple DROP COLUMN, so we have to create a new table and move everything over.
		/// </summary>
		/// <param name="db">Db.</param>
		private static void CreateNewSongsTable22(SQLiteDatabase db)
		{
			// copy to temp table because b/c Android bug does not allow properly setting primary key.
			db.ExecSQL("CREATE TEMPORARY TABLE Songs_backup" +
						   "(" +
						   "Id INTEGER PRIMARY KEY," +
						   "Title VARCHAR(255)," +
						   "Difficulty INTEGER," +
						   "Custom VARCHAR(255) DEFAULT ''," +
						   "Custom2 VARCHAR(255) DEFAULT ''," +
						   "LastPage INTEGER DEFAULT 0," +
						   "OrientationLock INTEGER DEFAULT 0," +
						   "Duration INTEGER DEFAULT 0," +
						   "Stars INTEGER DEFAULT 0," +
						   "VerticalZoom FLOAT DEFAULT 1.0," +
						   "SortTitle VARCHAR(255) DEFAULT ''," +
						   "Sharpen INTEGER DEFAULT 0," +
						   "SharpenLevel INTEGER DEFAULT 4)");
			
			// Only columns that existed before are copied. Custom2 and Duration take their
			// defaults in the backup, and the second copy carries those defaults into the new
			// table, where Stars, VerticalZoom, SortTitle, CreationDate and LastModified also
			// start at their defaults. The old Book, Artist, Genre and similar columns disappear
			// here, so MoveTables22 must read them first.
			db.ExecSQL("INSERT INTO Songs_backup(Id, Title, Difficulty, Custom, LastPage, OrientationLock, Sharpen, SharpenLevel) " + 
					   "SELECT Id, Title, Difficulty, Custom, LastPage, OrientationLock, Sharpen, SharpenLevel FROM Songs");
			
			db.ExecSQL("DROP TABLE Songs");
			
			db.ExecSQL("CREATE TABLE Songs" +
						   "(" +
						   "Id INTEGER PRIMARY KEY," +
						   "Title VARCHAR(255)," +
						   "Difficulty INTEGER," +
						   "Custom VARCHAR(255) DEFAULT ''," +
						   "Custom2 VARCHAR(255) DEFAULT ''," +
						   "LastPage INTEGER DEFAULT 0," +
						   "OrientationLock INTEGER DEFAULT 0," +
						   "Duration INTEGER DEFAULT 0," +
						   "Stars INTEGER DEFAULT 0," +
						   "VerticalZoom FLOAT DEFAULT 1.0," +
						   "SortTitle VARCHAR(255) DEFAULT ''," +
						   "Sharpen INTEGER DEFAULT 0," +
						   "SharpenLevel INTEGER DEFAULT 4," +
						   "CreationDate INTEGER DEFAULT 0," +
						   "LastModified INTEGER DEFAULT 0)");
			
			db.ExecSQL("INSERT INTO Songs(Id, Title, Difficulty, Custom, Custom2, LastPage, OrientationLock, Duration, Sharpen, SharpenLevel) " + 
					   "SELECT Id, Title, Difficulty, Custom, Custom2, LastPage, OrientationLock, Duration, Sharpen, SharpenLevel FROM Songs_backup");
			
			db.ExecSQL("DROP TABLE Songs_backup");
		}
		
		
		/// <summary>
		/// Finds an Artists row with exactly this name, or inserts one, then inserts an
		/// ArtistsSongs row linking it to the song. A negative id from the insert skips the link.
		/// The method returns the id, or -1.
		/// </summary>
		private static int CreateArtist(SQLiteDatabase db, int songId, string artist)
		{
			int artistId = -1;
			
			ContentValues cv = new ContentValues();
		    Cursor artistCursor = db.Query("Artists", new string[] { "Id" }, "Name = ?", new string[] { artist }, null, null, null, null);

			// create artist if non-existant
		    if (artistCursor.MoveToFirst()) 
		    {
		    	artistId = artistCursor.GetInt(0);
		    } 
		    else 
		    {
				cv.Put("Name", artist);
                artistId = (int)db.Insert("Artists", null, cv);
		    }
			
			// add 1-1 artist-song mapping
			if (artistId >= 0)
			{
				// Clearing removes the Name key, so the link row gets only ArtistId and SongId.
				cv.Clear();
				cv.Put("ArtistId", artistId);
				cv.Put("SongId", songId);
				db.Insert("ArtistsSongs", null, cv);
			}

		    artistCursor.Close();
		    return artistId;
		}
		
		
		/// <summary>
		/// Same find-or-create pattern as CreateArtist, looking up Books by Title and linking
		/// through BookSongs.
		/// </summary>
		private static int CreateAlbum(SQLiteDatabase db, int songId, string album)
		{
			int albumId = -1;
			
			ContentValues cv = new ContentValues();
		    Cursor isbnCursor = db.Query("Books", new string[] { "Id" }, "Title = ?", new string[] { album }, null, null, null, null);

		    // create album if non-existant
		    if (isbnCursor.MoveToFirst()) 
		    {
		    	albumId = isbnCursor.GetInt(0);
		    } 
		    else 
		    {
				cv.Put("Title", album);
				albumId = (int)db.Insert("Books", null, cv);
		    }
			
			// add 1-1 album-song mapping
			if (albumId >= 0)
			{
				cv.Clear();
				cv.Put("BookId", albumId);
				cv.Put("SongId", songId);
				db.Insert("BookSongs", null, cv);
			}
			
		    isbnCursor.Close();
		    return albumId;
		}
		
		/// <summary>
		/// Same find-or-create pattern, looking up Genres by Type and linking through GenresSongs.
		/// </summary>
		private static int CreateGenre(SQLiteDatabase db, int songId, string genre)
		{
			int genreId = -1;
			
			ContentValues cv = new ContentValues();
		    Cursor GenreCursor = db.Query("Genres", new string[] { "Id" }, "Type = ?", new string[] { genre }, null, null, null, null);

		    // create genre if non-existant
		    if (GenreCursor.MoveToFirst()) 
		    {
		    	genreId = GenreCursor.GetInt(0);
		    } 
		    else 
		    {
				cv.Put("Type", genre);
				genreId = (int)db.Insert("Genres", null, cv);
		    }
			
			// add 1-1 genre-song mapping
			if (genreId >= 0)
			{
				cv.Clear();
				cv.Put("GenreId", genreId);
				cv.Put("SongId", songId);
				db.Insert("GenresSongs", null, cv);
			}
			
		    GenreCursor.Close();
		    return genreId;
		}
		
		/// <summary>
		/// Links a song to an existing source type. Negative ids are ignored, so a caller can pass
		/// a failed lookup straight through.
		/// </summary>
		private static void AddSongToSrcType(SQLiteDatabase db, int songId, int srcTypeId)
		{
			if (srcTypeId >= 0)
			{
				ContentValues cv = new ContentValues();
				cv.Put("SourceTypeId", srcTypeId);
				cv.Put("SongId", songId);
				db.Insert("SourceTypeSongs", null, cv);
			}
		}
		
		/// <summary>
		/// Same find-or-create pattern, looking up Key by Name and linking through KeySongs, but it
		/// doesn't return the id.
		/// </summary>
		private static void CreateKey(SQLiteDatabase db, int songId, string key)
		{
			int keyId = -1;
			
			ContentValues cv = new ContentValues();
		    Cursor keyCursor = db.Query("Key", new string[] { "Id" }, "Name = ?", new string[] { key }, null, null, null, null);

		    // create key if non-existant
		    if (keyCursor.MoveToFirst()) 
		    {
		    	keyId = keyCursor.GetInt(0);
		    } 
		    else 
		    {
				cv.Put("Name", key);
				keyId = (int)db.Insert("Key", null, cv);
		    }
			
			// add 1-1 key-song mapping
			if (keyId >= 0)
			{
				cv.Clear();
				cv.Put("KeyId", keyId);
				cv.Put("SongId", songId);
				db.Insert("KeySongs", null, cv);
			}
			
		    keyCursor.Close();
		}
		
		/// <summary>
		/// Seeds Genres from a fixed list, inserting each name only if no row with that Type
		/// exists, so a second run adds nothing.
		/// </summary>
		private static void CreateDefaultGenres(SQLiteDatabase db)
		{
			ContentValues cv = new ContentValues();
			
			string[] genres = new string[] 
			{
			    "Acapella",
			    "Acoustic",
			    "Alternative",
			    "Ballad",
			    "Big Band",
			    "Bluegrass",
			    "Blues",
			    "Christmas",
			    "Classical",
			    "Contemporary",
			    "Country",
			    "Dance",
			    "Death Metal",
			    "Disco",
			    "Folk",
			    "Hip Hop",
			    "Instrumental",
			    "Jazz",
			    "Mambo",
			    "Metal",
			    "Musicals",
			    "Oldies",
			    "Other",
			    "Pop",
			    "Punk",
			    "Rhythm and Blues",
			    "Ragtime",
			    "Rap",
			    "Rock",
			    "Soundtrack",
			    "Techno",
			    "Vocal",
			    "Waltz",
			    "Worship"
			};
			
			// Each lookup opens and closes its own cursor before the next name is checked.
			foreach (String genre in genres)
			{
				Cursor cursor = db.Query("Genres", new string[] { "Id" }, "Type = ?", new string[] { genre }, null, null, null, null);

				if (!cursor.MoveToFirst()) {
					cv.Clear();
					cv.Put("Type", genre);
					db.Insert("Genres", null, cv);
				}
				
				cursor.Close();
			}
		}
		
		/// <summary>
		/// Inserts the six source type names with no existence check. MoveTables22 keeps its own
		/// copy of this list in the same order, because a song's old integer source type indexes
		/// into it.
		/// </summary>
		private static void CreateDefaultSourceTypes(SQLiteDatabase db)
		{
			ContentValues cv = new ContentValues();
			
			string[] srcTypes = new string[] 
			{
			    "Sheet Music",
			    "Tab",
			    "Lyrics",
			    "Chords",
			    "Lead Sheet",
			    "Charts"
			};
			
			foreach (String srcType in srcTypes)
			{
				cv.Clear();
				cv.Put("Type", srcType);
				db.Insert("SourceType", null, cv);
			}
		}
		
		/// <summary>
		/// Inserts every name from Key.DEFAULT_KEYS, in order, with no existence check.
		/// MoveTables22 maps an old key number n to DEFAULT_KEYS[n-1] and looks up that name.
		/// </summary>
		private static void CreateDefaultKeys(SQLiteDatabase db)
		{
			ContentValues cv = new ContentValues();
			
			foreach (string key in Key.DEFAULT_KEYS)
			{
				cv.Clear();
				cv.Put("Name", key);
				db.Insert("Key", null, cv);
			}
		}
		
		/// <summary>
		/// This is the main function to move everything over.  The tricky part here is the artists/albums/etc.  In the old version we just stored
		/// a string representation of them in the song table, but in the new version we actually want an ID.  Because of this, when creating the
		/// songs we also need to create the corresponding Artist/Album/etc. and store the ID in the appropriate location.
		/// 
		/// It is also necessary here to convert the old files table to a new one.  In the new version the old files table is removed, and replaced with a 
		/// separate audio and image files table.  This is necessary because there can now be both image and audio files in the same section, where as before
		/// there could be only images or only audio for one section.
		/// </summary>
		/// <param name="db">Db.</param>
		private static void MoveTables22(SQLiteDatabase db)
		{
			// first create default genres and keys
			CreateDefaultGenres(db);
			// The defaults go in before any song is processed, so CreateKey, CreateGenre and the
			// source type lookup find existing rows for the standard names instead of creating new
			// ones.
			CreateDefaultKeys(db);
			CreateDefaultSourceTypes(db);
			
			// setup initial queries and replacement strings for mapping of source types
			Cursor songCursor = db.Query("Songs", new string[] { "Id", "Book", "Artist", "Genre", "SourceType", "Pages", "StartingPage", "Key", "Password" }, null, null, null, null, "Title", null);
			// A name's position in this list is the old integer SourceType stored on a song: 0 is
			// "Sheet Music" and 5 is "Charts". Any value outside 0 to 5 gets no source type.
			string[] srcTypes = new string[] 
			{
			    "Sheet Music",
			    "Tab",
			    "Lyrics",
			    "Chords",
			    "Lead Sheet",
			    "Charts"
			};
			
			ContentValues cv = new ContentValues();
			// Every lookup table is loaded into memory before the song loop, so the later inserts
			// into Files, AudioFiles and the mapping tables don't disturb these reads. images
			// groups image paths by song, in Id order.
			Dictionary<int, List<string>> images = new Dictionary<int, List<string>>();
			Cursor imageCursor = db.Query("Images", new string[] { "Image", "SongId" }, null, null, null, null, "Id", null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					int songId = imageCursor.GetInt(1);
					
					List<string> images_list = null;
					if (!images.TryGetValue(songId, out images_list))
					{
						images_list = new List<string>();
						images[songId] = images_list;
					}
					
					images_list.Add(imageCursor.GetString(0));
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			Dictionary<int, List<string>> audio_map = new Dictionary<int, List<string>>();
			// For each Audios row, a title and a file are appended together, so for any song the
			// two lists have the same length, and index i of one pairs with index i of the other.
			Dictionary<int, List<string>> audio_titles = new Dictionary<int, List<string>>();
			
			imageCursor = db.Query("Audios", new string[] { "Title", "File", "SongId"}, null, null, null, null, "Id", null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					int songId = imageCursor.GetInt(2);
					
					List<string> audios = null;
					if (!audio_titles.TryGetValue(songId, out audios))
					{
						audios = new List<string>();
						audio_titles[songId] = audios;
					}
					
					audios.Add(imageCursor.GetString(0));
					
					List<string> files = null;
					if (!audio_map.TryGetValue(songId, out files))
					{
						files = new List<string>();
						audio_map[songId] = files;
					}
					
					files.Add(imageCursor.GetString(1));
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			// books records which book ids exist, so a BookSongs link that names a missing book
			// can be detected below.
			Dictionary<int, bool> books = new Dictionary<int, bool>();
			imageCursor = db.Query("Books", new string[] { "Id" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					books[imageCursor.GetInt(0)] = true;
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			// Keyed by song id, so when a song has several BookSongs rows, the last one read wins.
			// artistToSong and genreToSong below follow the same rule.
			Dictionary<int, int> bookToSong = new Dictionary<int, int>();
			imageCursor = db.Query("BookSongs", new string[] { "BookId", "SongId" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					bookToSong[imageCursor.GetInt(1)] = imageCursor.GetInt(0);
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			Dictionary<int, bool> artists = new Dictionary<int, bool>();
			imageCursor = db.Query("Artists", new string[] { "Id" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					artists[imageCursor.GetInt(0)] = true;
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			Dictionary<int, int> artistToSong = new Dictionary<int, int>();
			imageCursor = db.Query("ArtistsSongs", new string[] { "ArtistId", "SongId" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					artistToSong[imageCursor.GetInt(1)] = imageCursor.GetInt(0);
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			Dictionary<int, bool> genres = new Dictionary<int, bool>();
			imageCursor = db.Query("Genres", new string[] { "Id" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					genres[imageCursor.GetInt(0)] = true;
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			Dictionary<int, int> genreToSong = new Dictionary<int, int>();
			imageCursor = db.Query("GenresSongs", new string[] { "GenreId", "SongId" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					genreToSong[imageCursor.GetInt(1)] = imageCursor.GetInt(0);
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			// Maps a source type name to its id. If a name appears more than once, the last row
			// read wins.
			Dictionary<string, int> srcTypeMap = new Dictionary<string, int>();
			imageCursor = db.Query("SourceType", new string[] { "Id", "Type" }, null, null, null, null, null, null);
			
			if (imageCursor.MoveToFirst())
			{
				do
				{
					srcTypeMap[imageCursor.GetString(1)] = imageCursor.GetInt(0);
				}
				while (imageCursor.MoveToNext());
			}
			
			imageCursor.Close();
			
			// for each song move stuff over
			if (songCursor.MoveToFirst())
			{
				do
				{
					int id = songCursor.GetInt(0);
					string[] idStr = new string[] { id.ToString() };
					string album = songCursor.GetString(1) ?? "";
					string artist = songCursor.GetString(2) ?? "";
					string genre = songCursor.GetString(3) ?? "";
					int sourceType = songCursor.GetInt(4);
					int pages = songCursor.GetInt(5);
					int start = songCursor.GetInt(6);
					// A key of 0 means no key. A positive n maps to Key.DEFAULT_KEYS[n - 1], so 1
					// picks the first default name.
					int key = songCursor.GetInt(7);
					string pass = songCursor.GetString(8);
					
					if (pass == null)
						pass = "";
					
					// create key
					if (key > 0)
						CreateKey(db, id, Key.DEFAULT_KEYS[key - 1]);
					
					// for each image in the song create an image file
					List<string> images_list = null;
					if (images.TryGetValue(id, out images_list))
					{
						if (images_list.Count > 0)
						{
							foreach (string file in images_list)
							{
								// Each image path becomes one Files row, with Source set to 1 when
								// the path contains TabletConfig.PathDelimiter.
								int type = FilePath.DetermineFileType(file);
								cv.Clear();
								cv.Put("SongId", id);
								cv.Put("Path", file);
								cv.Put("Source", file.Contains(TabletConfig.PathDelimiter) ? 1 : 0);
								cv.Put("Type", type);
								
								// PDF files
								if (type == 1)
								{
									// For a PDF, the page range is rebuilt from the song's
									// starting page and page count: StartingPage 2 with 3 pages
									// gives "3-5". Any other file type gets "1-1".
									cv.Put("PageOrder", (start+1).ToString() + "-" + (start+pages).ToString());
								}
								else
								{
									cv.Put("PageOrder", "1-1");
								}
								
								cv.Put("FileSize", 0);
								cv.Put("LastModified", 0);
								cv.Put("Password", pass);
								
								db.Insert("Files", null, cv);
							}
						}
					}
					
					// for each song create sound file
					List<string> audio_titles_list = null;
					List<string> audio_map_list = null;
					audio_titles.TryGetValue(id, out audio_titles_list);
					audio_map.TryGetValue(id, out audio_map_list);
					
					if (audio_map_list != null && audio_map_list.Count > 0)
					{
						int mapSize = audio_map_list.Count;
						int titleSize = audio_titles_list.Count;
	
						for (int i = 0; i < mapSize; i++)
						{
							string file = audio_map_list[i];

							cv.Clear();
							cv.Put("SongId", id);
							
							// Title i pairs with file i, and a missing title becomes an empty
							// string.
							cv.Put("Title", i < titleSize ? audio_titles_list[i] : "");
							cv.Put("File", file);
							cv.Put("FileSize", 0);
							cv.Put("LastModified", 0);
							cv.Put("FileSource", file.Contains(TabletConfig.PathDelimiter) ? 1 : 0);

							// safe to zero init these b/c we just moved a static song so nothing will ever be playing
							cv.Put("StartPos", 0);
							int zero = 0;
							cv.Put("EndPos", zero);
							cv.Put("FullDuration", zero);
							
							db.Insert("AudioFiles", null, cv);
						}
					}
					
					int albumId = -1;

					if (album.Length > 0)
					{
						// A song with an album string gets a found or new book only when it has no
						// BookSongs link, or the link holds a negative id. An existing link is
						// kept unless its book id is missing from Books, which triggers the delete
						// below. Artists and genres follow the same steps.
						if (!bookToSong.TryGetValue(id, out albumId) || albumId < 0)
						{
							albumId = CreateAlbum(db, id, album);
						}
						else
						{
							bool ok = false;
							if (!books.TryGetValue(albumId, out ok))
							{
								// delete book val
								db.Delete("BookSongs", "Id = ?", idStr);
							}
						}
					}
					
					int artistId = -1;

					if (artist.Length > 0)
					{
						if (!artistToSong.TryGetValue(id, out artistId) || artistId < 0)
						{
							artistId = CreateArtist(db, id, artist);
						}
						else
						{
							bool ok = false;
							if (!artists.TryGetValue(artistId, out ok))
							{
								// delete artist val
								db.Delete("ArtistsSongs", "Id = ?", idStr);
							}
						}
					}
					
					int genreId = -1;

					if (genre.Length > 0)
					{
						if (!genreToSong.TryGetValue(id, out genreId) || genreId < 0)
						{
							genreId = CreateGenre(db, id, genre);
						}
						else
						{
							bool ok = false;
							if (!genres.TryGetValue(genreId, out ok))
							{
								// delete bad val
								db.Delete("GenresSongs", "Id = ?", idStr);
							}
						}
					}
					
					// An out-of-range old value yields an empty name and no SourceTypeSongs row.
					// Otherwise the name is resolved through srcTypeMap, which
					// CreateDefaultSourceTypes made sure to fill.
					string srcStr = sourceType >= 0 && sourceType < srcTypes.Length ? srcTypes[sourceType] : "";
					
					if (srcStr.Length > 0)
					{
						int sourceTypeId = -1;
						if (srcTypeMap.TryGetValue(srcStr, out sourceTypeId) && sourceTypeId >= 0)
						{
							AddSongToSrcType(db, id, sourceTypeId);
						}
					}
				}
				while (songCursor.MoveToNext());
			}
			
			songCursor.Close();
		}
		
		
		/// <summary>
		/// Creates the new metronome tables, dropping and old metronome table in the process.  It is necessary to drop and recreate the tables
		/// to remove the unused tempo columns.
		/// </summary>
		/// <param name="db">Db.</param>
		private static void CreateNewMetronomeTable(SQLiteDatabase db)
		{
			// convert metronome information to one setting per song and separate global tempo exercise table
			Cursor cursor = db.Query("Metronomes", null, null, null, null, null, "Id", null);
			
			// Tracks, for each song, how many Tempos rows have been written, so each further
			// Metronomes row of that song gets an index one higher than the last, in Id order.
			SparseIntArray idToIndice = new SparseIntArray();
			
			ContentValues cv = new ContentValues();
			
			if (cursor.MoveToFirst())
			{
				do
				{
					try
					{
						cv.Clear();
						
						// Columns are read by position because the query selects all columns:
						// position 1 is taken as the song id and position 2 as the tempo.
						int id = cursor.GetInt(1);
						
						cv.Put("SongId", id);
						cv.Put("Tempo", cursor.GetInt(2));
						
						int index = idToIndice.Get(id);
						cv.Put("TempoIndex", index);
						
						idToIndice.Put(id, index + 1);
						
						db.Insert("Tempos", null, cv);
					}
					catch (Exception)
					{
					}
				}
				while (cursor.MoveToNext());
			}
			
			// After the per-row tempo copy, the remaining settings move across in one INSERT ...
			// SELECT that keeps each row's Id, and then Metronomes is dropped.
			cursor.Close();
			
			// create new settings table
			db.ExecSQL("INSERT INTO MetronomeSettings(Id, SongId, Sig1, Sig2, Subdivision, SoundFX, AccentFirst) SELECT Id, SongId, Sig1, Sig2, Subdivision, SoundFX, AccentFirst FROM Metronomes");
			
			// drop old metronome table
			db.ExecSQL("DROP TABLE Metronomes");
		}
		
		/// <summary>
		/// Rebuilds Links so that the single Zoom and ZoomEnd values become separate X and Y
		/// columns, and adds Radius. Zoom is copied into both ZoomXStart and ZoomYStart, and
		/// ZoomEnd into both end columns, so existing links keep their scale in both directions.
		/// </summary>
		private static void CreateNewLinksTable(SQLiteDatabase db)
		{
			// copy to temp table because b/c Android bug does not allow to properly set primary key.
			db.ExecSQL("CREATE TEMPORARY TABLE Links_backup" +
						   "(" +
						   "Id INTEGER PRIMARY KEY," +
						   "SongId INTEGER," +
						   "StartPointX FLOAT," +
						   "StartPointY FLOAT," +
						   "EndPointX FLOAT," +
						   "EndPointY FLOAT," +
						   "StartPage INTEGER," +
						   "EndPage INTEGER," +
						   "ZoomXStart FLOAT," +
						   "ZoomYStart FLOAT," +
						   "ZoomXEnd FLOAT," +
						   "ZoomYEnd FLOAT)");
			
			// copy to temp
			db.ExecSQL("INSERT INTO Links_backup(Id, SongId, StartPointX, StartPointY, EndPointX, EndPointY, StartPage, EndPage, ZoomXStart, ZoomYStart, ZoomXEnd, ZoomYEnd) " + 
					   "SELECT Id, SongId, StartPointX, StartPointY, EndPointX, EndPointY, StartPage, EndPage, Zoom, Zoom, ZoomEnd, ZoomEnd FROM Links");
			
			// drop old table
			db.ExecSQL("DROP TABLE Links");
			
			// copy to new as well as renaming zoom columns to have independent x and y zooms
			db.ExecSQL("CREATE TABLE Links" +
						   "(" +
						   "Id INTEGER PRIMARY KEY," +
						   "SongId INTEGER," +
						   "StartPointX FLOAT," +
						   "StartPointY FLOAT," +
						   "EndPointX FLOAT," +
						   "EndPointY FLOAT," +
						   "StartPage INTEGER," +
						   "EndPage INTEGER," +
						   "ZoomXStart FLOAT," +
						   "ZoomYStart FLOAT," +
						   "ZoomXEnd FLOAT," +
						   "ZoomYEnd FLOAT," +
						   "Radius INTEGER DEFAULT " + DEFAULT_RADIUS_SIZE + ")");
			
			// Radius is left out of the copy, so every existing link gets DEFAULT_RADIUS_SIZE.
			db.ExecSQL("INSERT INTO Links(Id, SongId, StartPointX, StartPointY, EndPointX, EndPointY, StartPage, EndPage, ZoomXStart, ZoomYStart, ZoomXEnd, ZoomYEnd) " + 
					   "SELECT Id, SongId, StartPointX, StartPointY, EndPointX, EndPointY, StartPage, EndPage, ZoomXStart, ZoomYStart, ZoomXEnd, ZoomYEnd FROM Links_backup");
			
			// remove temp table
			db.ExecSQL("DROP TABLE Links_backup");
		}

		/// <summary>
		/// Runs the whole version-22 conversion as one transaction. Order matters: MoveTables22
		/// reads Songs, Images and Audios columns that CreateNewSongsTable22 and the later DROPs
		/// remove. Any exception, including a DROP of a table that isn't there, ends the
		/// transaction without marking it successful and returns false.
		/// </summary>
		private static bool UpgradeTo22(SQLiteDatabase db, DatabaseManager manager, int oldVersion)
		{
			db.BeginTransaction();
			
			try
			{
				db.ExecSQL("DROP TABLE CustomGenres");
				db.ExecSQL("DROP TABLE Chords");
				db.ExecSQL("DROP TABLE GuitarNotes");
				db.ExecSQL("DROP TABLE PianoNotes");
				
				// drops some tables, moves artists/books/etc.
				MoveTables22(db);
				
				// drops tables, copies to temp, creates new, copies from temp
				CreateNewSongsTable22(db);
				
				// converts old metronome tables to something more easily extendable
				CreateNewMetronomeTable(db);
				
				// converts links table. drops and creates again with ALL new columns to allow for down block/up block
				CreateNewLinksTable(db);
				
				// fix the zoom per page database for split scroll size
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN PortPanX FLOAT DEFAULT 0");
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN PortPanY FLOAT DEFAULT 0");
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN LandZoom FLOAT DEFAULT 100");
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN LandPanX FLOAT DEFAULT 0");
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN LandPanY FLOAT DEFAULT 0");
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN FirstHalfY INTEGER DEFAULT 0");
				db.ExecSQL("ALTER TABLE ZoomPerPage ADD COLUMN SecondHalfY INTEGER DEFAULT 0");
				
				db.ExecSQL("ALTER TABLE Bookmarks ADD COLUMN ShowInLibrary INTEGER DEFAULT 1");
				// MoveNotes reads this column later, when a database below 34 moves its notes out
				// of ExtraData.
				db.ExecSQL("ALTER TABLE ExtraData ADD COLUMN AutoStartAudio INTEGER DEFAULT 0");

				// add zoomY to annotation base
				db.ExecSQL("ALTER TABLE AnnotationsBase ADD COLUMN ZoomY FLOAT DEFAULT 0");

				// drop unused images table
				db.ExecSQL("DROP TABLE Images");
				
				// drop unused audio table
				db.ExecSQL("DROP TABLE Audios");
				
				// drop unused book-artist map table
				db.ExecSQL("DROP TABLE ArtistsBooks");
				
				// The transaction is marked successful only after every step, including the final
				// DROPs, has run.
				db.SetTransactionSuccessful();
			}
			catch (Exception)
			{
				db.EndTransaction();
				return false;
			}
			
			db.EndTransaction();

			return true;
		}

        /// <summary>
        /// Holds the three fields kept from an old StampAnnotations row while that table is dropped
        /// and recreated.
        /// </summary>
        private class LegacyStamp
        {
            public int BaseId { get; set; }
            public int StampIndex { get; set; }
            public int StampSize { get; set; }
        }

        /// <summary>
        /// This method updates all of the annotations in the database
        /// to the new format.  In particular, this involves combining the
        /// actual annotation and draw mode into a single entity without
        /// messing up existing annotations.
        /// </summary>
        /// <param name="db">Db.</param>
        private static void UpdateAnnotationsTable(SQLiteDatabase db, DatabaseManager manager)
        {
            // Converts annotations to the layered format in a fixed order. CreateLayers reads
            // GroupNum from AnnotationsBase before the rebuild below removes it. The stamp, draw
            // and textbox tables are rebuilt next, and AnnotationsBase itself comes last.
            string Alpha = "Alpha";
            string GroupNum = "GroupNum";

            CreateLayers(db, manager);
            CreateNewStampTable(db);
            ConvertDrawAnnotationTable(db);
            ConvertTextAnnotationTable(db);
            
            // copy to temp table because b/c Android bug does not allow to properly set primary key.
            db.ExecSQL("CREATE TEMPORARY TABLE AnnotationsBase_backup" +
                "(" + "Id INTEGER PRIMARY KEY," + "SongId INTEGER," +
                "Page INTEGER," + "Type INTEGER," + "Opacity INTEGER," +
                "Zoom FLOAT," + "ZoomY FLOAT," + "Version INTEGER," +
                "SourcePageWidth INTEGER DEFAULT 0," + "SourcePageHeight INTEGER DEFAULT 0," +
                "Layer INTEGER DEFAULT 0" +
                ")");

            // copy to temp
            db.ExecSQL("INSERT INTO AnnotationsBase_backup(Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer) " + 
                "SELECT Id, SongId, Page, Type, (" + Alpha + "/2.55), Zoom, ZoomY, Version, 0, 0, " + GroupNum + " FROM AnnotationsBase");

            // drop old table
            db.ExecSQL("DROP TABLE AnnotationsBase");
            
            // create the new table and copy the rows back
            db.ExecSQL("CREATE TABLE AnnotationsBase" + 
                "(" + "Id INTEGER PRIMARY KEY," + "SongId INTEGER," +
                "Page INTEGER," + "Type INTEGER," + "Opacity INTEGER," +
                "Zoom FLOAT," + "ZoomY FLOAT," + "Version INTEGER," +
                "SourcePageWidth INTEGER," + "SourcePageHeight INTEGER," +
                "Layer INTEGER" +
                ")");

            // The backup copy above derived Opacity as Alpha/2.55, so an Alpha of 255 becomes 100
            // and 0 stays 0, and it took Layer from GroupNum. This second copy moves those values
            // unchanged into the recreated table.
            db.ExecSQL("INSERT INTO AnnotationsBase(Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer) " + 
                "SELECT Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer FROM AnnotationsBase_backup");
            
            // remove temp table
            db.ExecSQL("DROP TABLE AnnotationsBase_backup");
            
            // add an index on songId for faster queries
            db.ExecSQL("CREATE INDEX IF NOT EXISTS " + "ann_song_id_idx" + " ON " + "AnnotationsBase" + " (" + "SongId" + ")");

        }

        /// <summary>
        /// Recreates the draw annotations table so the line width is stored as FLOAT.
        /// </summary>
        /// <param name="db">Db.</param>
        private static void ConvertDrawAnnotationTable(SQLiteDatabase db)
        {
            // copy to temp table
            db.ExecSQL("CREATE TEMPORARY TABLE DrawAnnotations_backup" +
                "(" + "Id INTEGER PRIMARY KEY," + "BaseId INTEGER," +
                "LineColor INTEGER," + "FillColor INTEGER," + "LineWidth INTEGER," +
                "DrawMode INTEGER," + "PenMode INTEGER," + "SmoothMode INTEGER" +
                ")");

            // LineWidth passes through an INTEGER backup into a FLOAT column, so widths are stored
            // as floating-point values in the new table.
            db.ExecSQL("INSERT INTO DrawAnnotations_backup(Id, BaseId, LineColor, FillColor, LineWidth, DrawMode, PenMode, SmoothMode) " +
                "SELECT Id, BaseId, LineColor, FillColor, LineWidth, DrawMode, PenMode, SmoothMode FROM DrawAnnotations");

            // drop old table
            db.ExecSQL("DROP TABLE DrawAnnotations");

            // create the new table and copy the rows back
            db.ExecSQL("CREATE TABLE DrawAnnotations" +
                "(" + "Id INTEGER PRIMARY KEY," + "BaseId INTEGER," +
                "LineColor INTEGER," + "FillColor INTEGER," + "LineWidth FLOAT," +
                "DrawMode INTEGER," + "PenMode INTEGER," + "SmoothMode INTEGER" +
                ")");

            db.ExecSQL("INSERT INTO DrawAnnotations(Id, BaseId, LineColor, FillColor, LineWidth, DrawMode, PenMode, SmoothMode) " +
                "SELECT Id, BaseId, LineColor, FillColor, LineWidth, DrawMode, PenMode, SmoothMode FROM DrawAnnotations_backup");

            // remove temp table
            db.ExecSQL("DROP TABLE DrawAnnotations_backup");

            // add an index on baseId for faster queries
            db.ExecSQL("CREATE INDEX IF NOT EXISTS " + "draw_ann_id_idx" + " ON " + "DrawAnnotations" + " (" + "BaseId" + ")");
        }

        /// <summary>
        /// Recreates the textbox annotations table with the font size scaled by
        /// the density and stored as FLOAT, dropping the density column.
        /// </summary>
        /// <param name="db">Db.</param>
        private static void ConvertTextAnnotationTable(SQLiteDatabase db)
        {
            try
            {
                // Makes sure a Density column exists before the copy multiplies by it. When the
                // column already exists, the ALTER throws and is ignored. When it is added, every
                // row takes the current device density.
                float density = DisplayConfig.Density;
                db.ExecSQL("ALTER TABLE TextboxAnnotations ADD COLUMN Density FLOAT DEFAULT " + density.ToString());
            }
            catch (Exception)
            {
            }

            // copy to temp table
            db.ExecSQL("CREATE TEMPORARY TABLE TextboxAnnotations_backup" +
                "(" + "Id INTEGER PRIMARY KEY," + "BaseId INTEGER," +
                "TextColor INTEGER," + "Text VARCHAR(255)," + "FontFamily INTEGER," +
                "FontSize INTEGER," + "FontStyle INTEGER," + "FillColor INTEGER," +
                "BorderColor INTEGER," + "TextAlign INTEGER," + "HasBorder INTEGER," +
                "BorderWidth INTEGER," + "AutoSize INTEGER" +
                ")");

            // FontSize is scaled by Density as it is copied, so size 12 at density 2.0 becomes 24.
            // The backup has no Density column, so density is gone from this point on.
            db.ExecSQL("INSERT INTO TextboxAnnotations_backup(Id, BaseId, TextColor, Text, FontFamily, FontSize, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize) " +
                "SELECT Id, BaseId, TextColor, Text, FontFamily, FontSize*Density, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize FROM TextboxAnnotations");

            // drop old table
            db.ExecSQL("DROP TABLE TextboxAnnotations");

            // create the new table and copy the rows back
            db.ExecSQL("CREATE TABLE TextboxAnnotations" +
                "(" + "Id INTEGER PRIMARY KEY," + "BaseId INTEGER," +
                "TextColor INTEGER," + "Text VARCHAR(255)," + "FontFamily INTEGER," +
                "FontSize FLOAT," + "FontStyle INTEGER," + "FillColor INTEGER," +
                "BorderColor INTEGER," + "TextAlign INTEGER," + "HasBorder INTEGER," +
                "BorderWidth FLOAT," + "AutoSize INTEGER" +
                ")");

            // BorderWidth lands in a FLOAT column in the new table.
            db.ExecSQL("INSERT INTO TextboxAnnotations(Id, BaseId, TextColor, Text, FontFamily, FontSize, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize) " +
                "SELECT Id, BaseId, TextColor, Text, FontFamily, FontSize, FontStyle, FillColor, BorderColor, TextAlign, HasBorder, BorderWidth, AutoSize FROM TextboxAnnotations_backup");

            // remove temp table
            db.ExecSQL("DROP TABLE TextboxAnnotations_backup");

            // add an index on baseId for faster queries
            db.ExecSQL("CREATE INDEX IF NOT EXISTS " + "tb_ann_id_idx" + " ON " + "TextboxAnnotations" + " (" + "BaseId" + ")");
        }

        /// <summary>
        /// This method changes the source page dimension columns in
        /// the database to FLOAT.
        /// </summary>
        /// <param name="db">Db.</param>
        private static void SwitchAnnotationSourceFields(SQLiteDatabase db)
        {
            // copy to temp table because b/c Android bug does not allow to properly set primary key.
            db.ExecSQL("CREATE TEMPORARY TABLE AnnotationsBase_backup" +
                "(" + "Id INTEGER PRIMARY KEY," + "SongId INTEGER," +
                "Page INTEGER," + "Type INTEGER," + "Opacity INTEGER," +
                "Zoom FLOAT," + "ZoomY FLOAT," + "Version INTEGER," +
                "SourcePageWidth FLOAT DEFAULT 0," + "SourcePageHeight FLOAT DEFAULT 0," +
                "Layer INTEGER DEFAULT 0" +
                ")");

            // copy to temp
            db.ExecSQL("INSERT INTO AnnotationsBase_backup(Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer) " + 
                "SELECT Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer FROM AnnotationsBase");

            // drop old table
            db.ExecSQL("DROP TABLE AnnotationsBase");
            
            // create the new table and copy the rows back
            db.ExecSQL("CREATE TABLE AnnotationsBase" + 
                "(" + "Id INTEGER PRIMARY KEY," + "SongId INTEGER," +
                "Page INTEGER," + "Type INTEGER," + "Opacity INTEGER," +
                "Zoom FLOAT," + "ZoomY FLOAT," + "Version INTEGER," +
                "SourcePageWidth FLOAT," + "SourcePageHeight FLOAT," +
                "Layer INTEGER" +
                ")");

            // Copies back from the backup, whose dimension columns are already FLOAT, and keeps
            // every other column as it is.
            db.ExecSQL("INSERT INTO AnnotationsBase(Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer) " + 
                "SELECT Id, SongId, Page, Type, Opacity, Zoom, ZoomY, Version, SourcePageWidth, SourcePageHeight, Layer FROM AnnotationsBase_backup");
            
            // remove temp table
            db.ExecSQL("DROP TABLE AnnotationsBase_backup");
            
            // add an index on songId for faster queries
            db.ExecSQL("CREATE INDEX IF NOT EXISTS " + "ann_song_id_idx" + " ON " + "AnnotationsBase" + " (" + "SongId" + ")");
        }

        private static void UpdateAnnotation(SQLiteDatabase db, long id, int newType, long drawId, int newDrawMode, ContentValues annValues, ContentValues drawModeValues, string[] idHolder)
        {
            // update the annotation type
            if (newType >= 0 && annValues != null)
            {
                // A negative newType or a null ContentValues skips the base update, and likewise
                // for the draw mode, so a caller can change either half alone. idHolder is shared
                // scratch space: its single slot is overwritten with the target id before each
                // update.
                annValues.Put("Type", newType);
                idHolder[0] = id.ToString();
                
                db.Update("AnnotationsBase", annValues, "Id = ?", idHolder);
            }
            
            // update the draw mode
            if (newDrawMode >= 0 && drawModeValues != null)
            {
                drawModeValues.Put("DrawMode", newDrawMode);
                idHolder[0] = drawId.ToString();
                
                db.Update("DrawAnnotations", drawModeValues, "Id = ?", idHolder);
            }
        }

        private static void UpdatePenStrokes(SQLiteDatabase db)
        {
            // Converts line (Type 1) and freehand (Type 2) annotations to the new type and
            // draw-mode numbers, then rewrites the point blobs of annotations whose old draw mode
            // was line. Rows that throw are skipped, and the transaction is marked successful
            // after the loop.
            int DRAW_MODE_CIRCLE = 0;
            int DRAW_MODE_RECTANGLE = 1;
            int DRAW_MODE_ELLIPSE = 2;
            int DRAW_MODE_LINE = 3;

            // draw pen strokes stored in SQLite
            string[] DRAW_COLUMNS = new string[] { "Id", "LineWidth", "DrawMode", "LineColor" };
            
            // points stored in SQLite
            string[] POINT_COLUMNS = new string[] { "Id", "Points" };

            // for querying by annotation id
            string[] normalHolder = new string[1];
            ContentValues pointValues = new ContentValues();
            ContentValues annValues = new ContentValues();
            ContentValues drawModeValues = new ContentValues();

            // for updating rows and creating blob of annotation point data
            string[] samelHolder = new string[1];
            // Scratch buffer for decoded doubles, reused across annotations and replaced with a
            // larger one when a blob holds more than 4096 doubles.
            double[] tmp = new double[4096];
            
            db.BeginTransaction();

            // get all annotations with line or freehand type
            Cursor c = db.Query("AnnotationsBase", new string[] { "Id", "Type" }, "Type = 1 OR Type = 2", null, null, null, null, null);

            try
            {
                if (c.MoveToFirst()) 
                {
                    do 
                    {
                        try
                        {

                            long id = c.GetInt(0);
                            int type = c.GetInt(1);

                            normalHolder[0] = id.ToString();

                            // get associated draw annotation data
                            Cursor cDraw = db.Query("DrawAnnotations", DRAW_COLUMNS, "BaseId = ?", normalHolder, null, null, null, null);
                            
                            // default it to something out of bounds if we can't get the real mode
                            int draw = -1;
                            // Both values stay -1 when the base has no DrawAnnotations row, so the
                            // row gets no update and is skipped before the point rewrite.
                            int penSize = -1;

                            if (cDraw.MoveToFirst())
                            {
                                // keep track of ids
                                long drawId = cDraw.GetInt(0);
                                penSize = cDraw.GetInt(1);
                                draw = cDraw.GetInt(2);
                                int color = cDraw.GetInt(3);
                                
                                // close this cursor before any more updates are done to avoid crashing
                                cDraw.Close();

                                // switch numbers in DB to match the new conventions
                                if (type == 1)
                                {
                                    // Type 1 rows in circle, rectangle or ellipse mode become Type
                                    // 6 and keep their draw mode. Line mode is left as it is.
                                    if (draw == DRAW_MODE_CIRCLE)
                                    {
                                        UpdateAnnotation(db, id, 6, drawId, -1, annValues, null, samelHolder);
                                    }
                                    else if (draw == DRAW_MODE_RECTANGLE)
                                    {
                                        UpdateAnnotation(db, id, 6, drawId, -1, annValues, null, samelHolder);
                                    }
                                    else if (draw == DRAW_MODE_ELLIPSE)
                                    {
                                        UpdateAnnotation(db, id, 6, drawId, -1, annValues, null, samelHolder);
                                    }
                                }
                                else if (type == 2)
                                {
                                    // Freehand rows in circle or rectangle mode keep their type
                                    // and get draw mode 0 or 1 written. Line mode becomes draw
                                    // mode 2.
                                    if (draw == DRAW_MODE_CIRCLE)
                                    {
                                        UpdateAnnotation(db, id, -1, drawId, 0, null, drawModeValues, samelHolder);
                                    }
                                    else if (draw == DRAW_MODE_RECTANGLE)
                                    {
                                        UpdateAnnotation(db, id, -1, drawId, 1, null, drawModeValues, samelHolder);
                                    }
                                    else if (draw == DRAW_MODE_ELLIPSE)
                                    {
                                        // A freehand ellipse becomes Type 6, takes its line color
                                        // as its fill color and gets draw mode 2 in a separate
                                        // update.
                                        UpdateAnnotation(db, id, 6, drawId, -1, annValues, null, samelHolder);
                                        ContentValues drawValues = new ContentValues();
                                        drawValues.Put("FillColor", color);
                                        drawValues.Put("DrawMode", 2);
                                        samelHolder[0] = drawId.ToString();
                                        
                                        db.Update("DrawAnnotations", drawValues, "Id = ?", samelHolder);
                                    }
                                    else if (draw == DRAW_MODE_LINE)
                                    {
                                        // this is the only "real" pen mode
                                        UpdateAnnotation(db, id, -1, drawId, 2, null, drawModeValues, samelHolder);
                                    }
                                }
                            }
                            else
                            {
                                cDraw.Close();
                            }

                            // draw still holds the old mode, so only annotations whose old mode
                            // was line, of either type, reach the point rewrite.
                            if (draw != DRAW_MODE_LINE)
                            {
                                continue;
                            }
                            
                            Cursor ca = db.Query("AnnotationPoints", POINT_COLUMNS, "AnnotationId = ?", normalHolder, null, null, null, null);
                            
                            try
                            {
                                // get points and convert data
                                if (ca.MoveToFirst())
                                {
                                    long pointId = ca.GetInt(0);
                                    byte[] blob = ca.GetBlob(1);
                                    
                                    // The blob is read from offset 0 as consecutive 8-byte
                                    // doubles, in X, Y order, through BitConverter.
                                    int maxPoints = blob.Length / sizeof(double);
                                    
                                    if (maxPoints > tmp.Length)
                                    {
                                        tmp = new double[maxPoints];
                                    }
                                    
                                    int i = 0, j = 0;
                                    // Each pair is copied, but a divider pair (both values
                                    // float.MaxValue) with more data after it is swapped with the
                                    // following point. Example: points A, M, B, C with divider M
                                    // come out as A, B, M, C. A divider at the very end stays in
                                    // place.
                                    while (i < blob.Length)
                                    {
                                        // get doubles from blob
                                        tmp[j++] = BitConverter.ToDouble(blob, i);
                                        tmp[j++] = BitConverter.ToDouble(blob, i + sizeof(double));
                                        
                                        i += 2 * sizeof(double);
                                        
                                        // max value pair (which is the divider for pen strokes) is moved after the next point
                                        if (i < blob.Length &&
                                            tmp[j-2] == float.MaxValue &&
                                            tmp[j-1] == float.MaxValue)
                                        {
                                            tmp[j-2] = BitConverter.ToDouble(blob, i);
                                            tmp[j-1] = BitConverter.ToDouble(blob, i + sizeof(double));
                                            tmp[j] = float.MaxValue;
                                            tmp[j+1] = float.MaxValue;
                                            
                                            j += 2;
                                            i += 2 * sizeof(double);
                                        }
                                    }
                                    
                                    // The new blob starts with three header doubles, 1.0, the
                                    // number of doubles j and the pen size, followed by the j
                                    // values. In the example above j is 8, so 11 doubles, 88
                                    // bytes, are written.
                                    using (MemoryStream tmpBuffer = new MemoryStream(i + 3 * sizeof(double)))
                                    {
                                        using (BinaryWriter stream = new BinaryWriter(tmpBuffer))
                                        {
                                            stream.Write(1.0);
                                            stream.Write((double)j);
                                            stream.Write((double)penSize);
                                            
                                            for (int k = 0; k < j; k++)
                                            {
                                                stream.Write(tmp[k]);
                                            }

                                            blob = tmpBuffer.ToArray();
                                        }
                                    }

                                    // Count includes the three header doubles, so it equals j + 3.
                                    pointValues.Put("Count", blob.Length / sizeof(double));
                                    pointValues.Put("Points", blob);

                                    samelHolder[0] = pointId.ToString();
                                    db.Update("AnnotationPoints", pointValues, "Id = ?", samelHolder);
                                }
                            }
                            finally
                            {
                                if (ca != null)
                                {
                                    ca.Close();
                                }
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                    while (c.MoveToNext());
                }
            }
            finally 
            {
                if (c != null)
                {
                    c.Dispose();
                }
            }
            
            // Reached after the loop ends, by which point the finally above has already disposed
            // the outer cursor.
            db.SetTransactionSuccessful();
            db.EndTransaction();
        }

        /// <summary>
        /// Creates the layers table in SQLite based on existing annotation
        /// data
        /// </summary>
        /// <param name="db">Db.</param>
        /// <param name="manager">Manager.</param>
        private static void CreateLayers(SQLiteDatabase db, DatabaseManager manager)
        {
            // Creates one Layers row for each layer of each page, up to the highest GroupNum found
            // on that song's page. The scan runs before the transaction opens, and errors skip the
            // row that caused them.
            string GroupNum = "GroupNum";
            
            Cursor c = db.Query("AnnotationsBase", new string[] { "SongId", "Page", GroupNum}, null, null, null, null, null, null);
            
            // the array is basically a matrix of SongId by page
            SparseArray<SparseIntArray> matrix = new SparseArray<SparseIntArray>();
            
            if (c.MoveToFirst()) 
            {
                // loop through cursor results and update matrix to reflect
                // max layer for each page
                do 
                {
                    try
                    {
                        int songId = c.GetInt(0);
                        int page = c.GetInt(1);
                        int layer = c.GetInt(2);
                        
                        // The indexer yields null for a song not seen yet, so the inner array is
                        // created on first use.
                        SparseIntArray pageLayerArray = matrix[songId];
                        
                        if (pageLayerArray == null)
                        {
                            pageLayerArray = new SparseIntArray();
                            matrix.Put(songId, pageLayerArray);
                        }
                        
                        // Seeded with -1, so the first layer seen, even 0, is stored. A page whose
                        // layers are all negative never gets an entry.
                        int currMax = pageLayerArray.Get(page, -1);
                        if (layer > currMax)
                        {
                            pageLayerArray.Put(page, layer);
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                } 
                while (c.MoveToNext());
            }
            
            string titleFormat = "Layer {0}";
            
            db.BeginTransaction();

            // loop through each song
            ContentValues cv = new ContentValues();
            foreach (KeyValuePair<int, SparseIntArray> songLayers in matrix) 
            {
                int songId = songLayers.Key;

                // loop through each page
                foreach (KeyValuePair<int, int> layerMax in songLayers.Value) 
                {
                    int page = layerMax.Key;
                    // A page whose highest layer is 2 gets three rows, "Layer 1" to "Layer 3",
                    // with LayerIndex 0 to 2. Only the first is visible.
                    int max = layerMax.Value;
                    
                    // need to account for both base annotatins (with layer 0) and
                    // highlights (with layer 1) as well as any editable annotations
                    for (int i = 0; i <= max; i++)
                    {
                        // add layer to database
                        cv.Put("SongId", songId);
                        cv.Put("Page", page);
                        cv.Put("Name", string.Format(titleFormat, i + 1));
                        cv.Put("Visible", i == 0 ? 1 : 0);
                        cv.Put("LayerIndex", i);
                        db.Insert("Layers", null, cv);
                    }
                }
            }

            db.SetTransactionSuccessful();
            db.EndTransaction();
        }

        /// <summary>
        /// Creates the stamp table in SQLite based on existing annotation
        /// data
        /// </summary>
        /// <param name="db">the database</param>
        private static void CreateNewStampTable(SQLiteDatabase db)
        {
            // Copies the old stamp rows into memory, recreates StampAnnotations with the new
            // columns, then inserts one converted row per old stamp inside a transaction. Old rows
            // are read by position: 1 as BaseId, 2 as the stamp index and 4 as the size.
            Cursor c = db.Query("StampAnnotations", null, null, null, null, null, "Id", null);

            // load all data into memory before dropping table
            List<LegacyStamp> stamps = new List<LegacyStamp>();

            if (c.MoveToFirst())
            {
                do
                {
                    LegacyStamp stamp = new LegacyStamp();

                    stamp.BaseId = c.GetInt(1);
                    stamp.StampIndex = c.GetInt(2);
                    stamp.StampSize = c.GetInt(4);

                    stamps.Add(stamp);
                }
                while (c.MoveToNext());
            }
            c.Close();

            // drop then recreate table
            db.ExecSQL("DROP TABLE StampAnnotations");

            // SQLite drops a table's indexes along with the table, so the plain CREATE INDEX that
            // follows doesn't collide with an existing stamp_ann_id_idx.
            db.ExecSQL("CREATE TABLE StampAnnotations" +
                "(" +
                "Id INTEGER PRIMARY KEY," +
                "BaseId INTEGER," +
                "Type INTEGER," +
                "Size FLOAT," +
                "FilePath VARCHAR(255)," +
                "Color INTEGER," +
                "Font INTEGER," +
                "Symbol VARCHAR(255)" +
                ")");

            // update (and thus recreate) index on base id
            db.ExecSQL("CREATE INDEX " + "stamp_ann_id_idx" + " ON " + "StampAnnotations" + " (" + "BaseId" + ")");

            // create stamp to filename map
            SparseArray<string> map = new SparseArray<string>();
            // Maps each old stamp index to the image name that the new rows store.
            CreateStampMap(map);

            double scaleAdjustment = 0.12;

            // save new stamps in database
            db.BeginTransaction();

            // cv is reused across stamps, but every key is set on each pass, so no value carries
            // over from the previous stamp.
            ContentValues cv = new ContentValues();

            foreach (LegacyStamp stamp in stamps)
            {
                try
                {
                    // Old integer sizes are scaled by 0.12, so a StampSize of 50 becomes 6.0.
                    double size = stamp.StampSize * scaleAdjustment;
                    // An index with no entry in the map falls back to an empty path, and the same
                    // path is also written to Symbol.
                    string filePath = map.Get(stamp.StampIndex, "");

                    cv.Put("BaseId", stamp.BaseId);
                    cv.Put("Type", Annotations.StampImage.IMAGE_TYPE_BITMAP);
                    cv.Put("Size", size);
                    cv.Put("FilePath", filePath);
                    cv.Put("Color", Colors.BLACK);
                    cv.Put("Font", 1);
                    cv.Put("Symbol", filePath);

                    db.Insert("StampAnnotations", null, cv);
                }
                catch (Exception)
                {
                    continue;
                }
            }

            db.SetTransactionSuccessful();
            db.EndTransaction();
        }

        /// <summary>
        /// Fills a mapping of the old stamp indices
        /// to the image files used in the new format
        /// </summary>
        /// <param name="indexToCharMap">the mapping to fill</param>
        public static void CreateStampMap(SparseArray<string> indexToCharMap)
        {
            // Registers 90 entries, indices 0 to 89 in ascending order, each mapping an old stamp
            // index to a "raw:" image name. CreateNewStampTable looks up StampIndex here, so an
            // old stamp keeps its picture only if its index appears in this list.
            indexToCharMap.Append(0, "raw:ann_whole_note.png");
            indexToCharMap.Append(1, "raw:ann_simple_half_note.png");
            indexToCharMap.Append(2, "raw:ann_simple_fourth_note.png");
            indexToCharMap.Append(3, "raw:ann_simple_eighth_note.png");
            indexToCharMap.Append(4, "raw:ann_sixteenth_note.png");
            indexToCharMap.Append(5, "raw:ann_thirty_second_note.png");
            indexToCharMap.Append(6, "raw:ann_sixty_fourth_note.png");
            indexToCharMap.Append(7, "raw:ann_half_note_lower.png");
            indexToCharMap.Append(8, "raw:ann_fourth_note_lower.png");
            indexToCharMap.Append(9, "raw:ann_eighth_note_lower.png");
            indexToCharMap.Append(10, "raw:ann_sixteenth_note_lower.png");
            indexToCharMap.Append(11, "raw:ann_thirty_second_note_lower.png");
            indexToCharMap.Append(12, "raw:ann_sixty_fourth_note_lower.png");
            indexToCharMap.Append(13, "raw:ann_simple_sharp.png");
            indexToCharMap.Append(14, "raw:ann_simple_flat.png");
            indexToCharMap.Append(15, "raw:ann_simple_natural.png");
            indexToCharMap.Append(16, "raw:ann_simple_double_sharp.png");
            indexToCharMap.Append(17, "raw:ann_simple_double_flat.png");
            indexToCharMap.Append(18, "raw:ann_trill.png");
            indexToCharMap.Append(19, "raw:ann_tenuto.png");
            indexToCharMap.Append(20, "raw:ann_staccato.png");
            indexToCharMap.Append(21, "raw:ann_mordent.png");
            indexToCharMap.Append(22, "raw:ann_arpeggio.png");
            indexToCharMap.Append(23, "raw:ann_simple_crescendo_small.png");
            indexToCharMap.Append(24, "raw:ann_simple_crescendo.png");
            indexToCharMap.Append(25, "raw:ann_simple_decrescendo_small.png");
            indexToCharMap.Append(26, "raw:ann_simple_decrescendo.png");
            indexToCharMap.Append(27, "raw:ann_simple_pedal_down.png");
            indexToCharMap.Append(28, "raw:ann_simple_da_capo.png");
            indexToCharMap.Append(29, "raw:ann_simple_dal_segno.png");
            indexToCharMap.Append(30, "raw:ann_coda.png");
            indexToCharMap.Append(31, "raw:ann_simple_segno.png");
            indexToCharMap.Append(32, "raw:ann_repeat_start.png");
            indexToCharMap.Append(33, "raw:ann_repeat_end.png");
            indexToCharMap.Append(34, "raw:ann_whole_rest.png");
            indexToCharMap.Append(35, "raw:ann_half_rest.png");
            indexToCharMap.Append(36, "raw:ann_quarter_rest.png");
            indexToCharMap.Append(37, "raw:ann_quarter_rest_2.png");
            indexToCharMap.Append(38, "raw:ann_eighth_rest.png");
            indexToCharMap.Append(39, "raw:ann_sixteenth_rest.png");
            indexToCharMap.Append(40, "raw:ann_thirty_second_rest.png");
            indexToCharMap.Append(41, "raw:ann_two_two.png");
            indexToCharMap.Append(42, "raw:ann_complex_four_four.png");
            indexToCharMap.Append(43, "raw:ann_three_four.png");
            indexToCharMap.Append(44, "raw:ann_six_eight.png");
            indexToCharMap.Append(45, "raw:ann_f.png");
            indexToCharMap.Append(46, "raw:ann_ff.png");
            indexToCharMap.Append(47, "raw:ann_fff.png");
            indexToCharMap.Append(48, "raw:ann_p.png");
            indexToCharMap.Append(49, "raw:ann_pp.png");
            indexToCharMap.Append(50, "raw:ann_ppp.png");
            indexToCharMap.Append(51, "raw:ann_mf.png");
            indexToCharMap.Append(52, "raw:ann_mp.png");
            indexToCharMap.Append(53, "raw:ann_sf.png");
            indexToCharMap.Append(54, "raw:ann_fz.png");
            indexToCharMap.Append(55, "raw:ann_fermatta.png");
            indexToCharMap.Append(56, "raw:ann_ottavaalta.png");
            indexToCharMap.Append(57, "raw:ann_treble_clef.png");
            indexToCharMap.Append(58, "raw:ann_bass_clef.png");
            indexToCharMap.Append(59, "raw:ann_common_time.png");
            indexToCharMap.Append(60, "raw:ann_cut_time.png");
            indexToCharMap.Append(61, "raw:ann_complex_full_staff.png");
            indexToCharMap.Append(62, "raw:ann_complex_grand_staff.png");
            indexToCharMap.Append(63, "raw:ann_full_staff_begin.png");
            indexToCharMap.Append(64, "raw:ann_full_staff_mid.png");
            indexToCharMap.Append(65, "raw:ann_full_staff_end.png");
            indexToCharMap.Append(66, "raw:ann_grand_staff_start.png");
            indexToCharMap.Append(67, "raw:ann_grand_staff_mid.png");
            indexToCharMap.Append(68, "raw:ann_grand_staff_end.png");
            indexToCharMap.Append(69, "raw:ann_whole_dotted.png");
            indexToCharMap.Append(70, "raw:ann_half_dotted.png");
            indexToCharMap.Append(71, "raw:ann_fourth_dotted.png");
            indexToCharMap.Append(72, "raw:ann_eighth_dotted.png");
            indexToCharMap.Append(73, "raw:ann_sixteenth_dotted.png");
            indexToCharMap.Append(74, "raw:ann_half_dotted_lower.png");
            indexToCharMap.Append(75, "raw:ann_fourth_dotted_lower.png");
            indexToCharMap.Append(76, "raw:ann_eighth_dotted_lower.png");
            indexToCharMap.Append(77, "raw:ann_sixteenth_dotted_lower.png");
            indexToCharMap.Append(78, "raw:ann_zero.png");
            indexToCharMap.Append(79, "raw:ann_one.png");
            indexToCharMap.Append(80, "raw:ann_two.png");
            indexToCharMap.Append(81, "raw:ann_three.png");
            indexToCharMap.Append(82, "raw:ann_four.png");
            indexToCharMap.Append(83, "raw:ann_five.png");
            indexToCharMap.Append(84, "raw:ann_six.png");
            indexToCharMap.Append(85, "raw:ann_seven.png");
            indexToCharMap.Append(86, "raw:ann_eight.png");
            indexToCharMap.Append(87, "raw:ann_nine.png");
            indexToCharMap.Append(88, "raw:ann_upbow.png");
            indexToCharMap.Append(89, "raw:ann_downbow.png");
        }
    }
}
