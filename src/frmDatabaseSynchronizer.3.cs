/*
 * Compares each table in selectedTables between the database behind Connectionstr1 and the one
 * behind Connectionstr2, then writes the differences into the second one; the signature and the
 * tablesWorker.CancellationPending check fit a BackgroundWorker DoWork handler. Rows are matched
 * by one key column. Keys found only in the first database, and shared keys whose compared fields
 * differ, are listed in procedureGrid; keys found only in the second database are listed in
 * leftRowsGrid. Each grid row is then turned into a statement run against Connectionstr2, and its
 * row colour shows the outcome. The shared progress field climbs to at most 20 while comparing and
 * gains up to 10 more while applying.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data;
using Ionic.Zip;
using System.Management;
using Simego.SQLTools;
using Simego.SQLTools.MsSql;
using Simego.SQLTools.Common;
using System.ServiceProcess;
using System.Collections;
using Embedded;

namespace DatabaseSynchronizer
{
	public partial class frmDatabaseSynchronizer : Form
	{
		private void SynchronizeDatabases(object sender, DoWorkEventArgs e)
		{
			// One-based position of the current table, used only for the progress value.
			int iCount = 0;

			foreach (SqlTable table in selectedTables)
			{
				try
				{
					iCount += 1;
					if (table == null) continue;

					// Integer division keeps this in the 0–20 band, e.g. table 3 of 7 gives 60 / 7
					// = 8. The null check above still counts a null entry toward the position.
					progress = iCount * 20 / selectedTables.Count;

					#region Check If Table Exists In Source Database

					bool IsTableHasIndex = false;

					// A table absent from sourceDatabase.UserTables (matched by exact name) is
					// skipped before any data is read.
					foreach (MsSqlTable myTable in sourceDatabase.UserTables)
					{
						if (myTable.Name == table.Name)
						{
							IsTableHasIndex = true;
							break;
						}
					}

					if (!IsTableHasIndex) continue;

					#endregion

					// Despite its name, this collects keys present in both tables; only these get
					// the field-by-field comparison further down.
					var missedRecords = new ArrayList();
					SetLabelText(resultLabel, table.Name);
					// Both copies of the table are loaded whole with the same query text, one from
					// each connection, so the key sets below can be diffed in memory.
					var sourceTable = DataTier.GetTableData(StringTable.GetString(6057) + table.Name, Connectionstr1);
					var destinationTable = DataTier.GetTableData(StringTable.GetString(6057) + table.Name, Connectionstr2);
					var sourceCodeList = new ArrayList();
					foreach (DataRow sourceRow in sourceTable.Rows)
					{
						sourceCodeList.Add(sourceRow[StringTable.GetString(6090)]);
					}
					var destinationCodeList = new ArrayList();
					foreach (DataRow destinationRow in destinationTable.Rows)
					{
						destinationCodeList.Add(destinationRow[StringTable.GetString(6090)]);
					}
					// Casting each key to string means a non-string key value throws, and the
					// catch at the bottom skips the rest of this table.
					foreach (string code in sourceCodeList)
					{
						// Keys missing from the destination are listed in procedureGrid with the
						// 5402 label, which the apply phase later uses to pick its insert-style
						// branch.
						if (destinationCodeList.IndexOf(code) == -1)
							AddGridRow(procedureGrid, table.Name + StringTable.GetString(6113) + code, StringTable.GetString(5402));
						else
							missedRecords.Add(code);
					}
					// Keys that exist only in the destination go to leftRowsGrid with the 6120
					// label.
					foreach (string code in destinationCodeList)
					{
						if (sourceCodeList.IndexOf(code) == -1)
							AddGridRow(leftRowsGrid, table.Name + StringTable.GetString(6113) + code, StringTable.GetString(6120));
					}
					// Runs only when CurrentVersion orders before the StringTable value, calling
					// RefreshTableSnapshot once for every destination key.
					if (CurrentVersion.CompareTo(StringTable.GetString(6123)) < 0)
						foreach (string code in destinationCodeList)
							RefreshTableSnapshot(table.Name, code);

					foreach (string code in missedRecords)
					{
						#region Has Cancelation Pended

						// Cancellation is checked only here, once per shared key. Returning now
						// skips both the remaining tables and the whole apply phase.
						if (tablesWorker.CancellationPending)
						{
							SetLabelText(resultLabel, StringTable.GetString(6138));
							return;
						}

						#endregion

						// Select(...)[0] throws if no row matches. The per-table catch then
						// swallows that, and the table's remaining keys are not compared.
						DataRow sourceRow = sourceTable.Select(StringTable.GetString(6151) + code + StringTable.GetString(1253))[0];
						DataRow destinationRow = destinationTable.Select(StringTable.GetString(6151) + code + StringTable.GetString(1253))[0];
						// Accumulates one StringTable label per differing field. An empty result
						// means the rows count as equal and nothing is listed.
						var diffrence = "";
						if (sourceRow[StringTable.GetString(6182)].ToString() != destinationRow[StringTable.GetString(6182)].ToString())
							diffrence += StringTable.GetString(6201);
						// Flags a row whose description carries the 6224 marker on one side only.
						if (sourceRow[StringTable.GetString(6182)].ToString().Contains(StringTable.GetString(6224)) !=
						    destinationRow[StringTable.GetString(6182)].ToString().Contains(StringTable.GetString(6224)))
							diffrence += StringTable.GetString(6241);
						// When the first database's description has the marker, one extra row is
						// fetched from each database with a query built around the table name. Two
						// of its columns are then compared as well.
						if (sourceRow[StringTable.GetString(6182)].ToString().Contains(StringTable.GetString(6224)))
						{
							var sourceExternalTableRow = DataTier.GetTableData(StringTable.GetString(6264) + table.Name + StringTable.GetString(6303) + table.Name + StringTable.GetString(6366), Connectionstr1).Rows[0];
							var destinationExternalTableRow = DataTier.GetTableData(StringTable.GetString(6264) + table.Name + StringTable.GetString(6303) + table.Name + StringTable.GetString(6366),
								Connectionstr2).Rows[0];
							if (sourceExternalTableRow[StringTable.GetString(6409)].ToString() !=
							    destinationExternalTableRow[StringTable.GetString(6409)].ToString())
								diffrence += StringTable.GetString(6444);
							if (sourceExternalTableRow[StringTable.GetString(6485)].ToString() !=
							    destinationExternalTableRow[StringTable.GetString(6485)].ToString())
								diffrence += StringTable.GetString(6510);
						}
						if (sourceRow[StringTable.GetString(6541)].ToString() != destinationRow[StringTable.GetString(6541)].ToString())
							diffrence += StringTable.GetString(6558);
						if (sourceRow[StringTable.GetString(6575)].ToString() != destinationRow[StringTable.GetString(6575)].ToString())
							diffrence += StringTable.GetString(6594);
						if (sourceRow[StringTable.GetString(6619)].ToString() != destinationRow[StringTable.GetString(6619)].ToString())
							diffrence += StringTable.GetString(6630);
						if (sourceRow[StringTable.GetString(6647)].ToString() != destinationRow[StringTable.GetString(6647)].ToString())
							diffrence += StringTable.GetString(6660);

						if (diffrence != "")
							AddGridRow(procedureGrid, table.Name + StringTable.GetString(6113) + code, diffrence);
					}
				}
				catch (Exception)
				{
					// Any failure abandons only the current table. Rows it already added to the
					// grids stay and are still applied below.
					continue;
				}
			}

			for (int i = 0; i < procedureGrid.RowCount; i++)
			{
				// Every listed row is ticked so that the apply loop processes all of them.
				procedureGrid[0, i].Value = true;
			}
			if (procedureGrid.RowCount == 0)
			{
				// With nothing to apply, the 10-point apply share is added at once, because the
				// per-row increment below would never run.
				progress += 10f;
			}

			#region Auto Replace Records

			for (int i = 0; i < procedureGrid.RowCount; i++)
			{
				procedureGrid[0, i].Value = true;
			}
			for (int i = 0; i < procedureGrid.RowCount; i++)
			{
				try
				{
					// Column 0 holds the tick box, column 1 the "table, separator, key" text, and
					// column 2 the difference labels or the 5402 label.
					if ((bool)procedureGrid[0, i].Value)
					{
						// The text is split at '-'. Its first two parts are taken as table name
						// and key, and the row is reloaded from Connectionstr1.
						var values = procedureGrid[1, i].Value.ToString().Split('-');
						var tableName = values[0].Trim();
						var code = values[1].Trim();
						DataRow tableRow = DataTier.GetTableData(StringTable.GetString(6057) + tableName, Connectionstr1).Select(StringTable.GetString(6151) + code + StringTable.GetString(1253))[0];
						var query = "";
						// Removes the 6224 marker from the description before it is placed in the
						// statement text.
						var filteredDescription = tableRow[StringTable.GetString(6182)].ToString().Replace(StringTable.GetString(6224), "");
						// Rows not labelled 5402 are keys that exist on both sides. They get the
						// 6700-based statement, and identity scripting runs first when either of
						// two labels appears in the difference text.
						if (procedureGrid[2, i].Value.ToString() != StringTable.GetString(5402))
						{
							var difference = procedureGrid[2, i].Value.ToString();
							query = StringTable.GetString(6675) + tableName + StringTable.GetString(6700) + code + StringTable.GetString(6729) + filteredDescription;
							// The uppercased description is searched for inside a StringTable
							// string. For a match, the column 6647 value modulo 4001 is appended,
							// e.g. 9000 % 4001 = 998.
							if (StringTable.GetString(6732).Contains(filteredDescription.ToUpper()))
								query += StringTable.GetString(6860) + (int)tableRow[StringTable.GetString(6647)] % 4001 + StringTable.GetString(6866);
							else if (StringTable.GetString(6845).Contains(filteredDescription.ToUpper()))
								query += StringTable.GetString(6860) + tableRow[StringTable.GetString(6575)].ToString() + StringTable.GetString(6863) + tableRow[StringTable.GetString(6619)].ToString() + StringTable.GetString(6866);
							if (difference.Contains(StringTable.GetString(6869)) || difference.Contains(StringTable.GetString(6890)))
								ScriptIdentityColumn(tableName, tableRow);
							try
							{
								DataTier.GetTableData(query, Connectionstr2);
								// Success turns the row green and unticks it; failure turns it red
								// and leaves it ticked.
								procedureGrid.Rows[i].DefaultCellStyle.BackColor = Color.LightGreen;
								procedureGrid[0, i].Value = false;
							}
							catch (Exception)
							{
								procedureGrid.Rows[i].DefaultCellStyle.BackColor = Color.Red;
							}
						}
						else
						{
							// Rows labelled 5402 (key only in the first database) get the
							// 6984-based statement. Data from the marker's extra row is appended
							// to it when the description has the marker.
							var hasExternalRow = false;
							var batchNo = "";
							var MainCode = "";
							if (tableRow[StringTable.GetString(6182)].ToString().Contains(StringTable.GetString(6224)))
							{
								var sourceSingleTableRow = DataTier.GetTableData(StringTable.GetString(6264) + tableName + StringTable.GetString(6919) +
								                                      tableName + StringTable.GetString(6366), Connectionstr1).Rows[0];
								hasExternalRow = true;
								batchNo = sourceSingleTableRow[StringTable.GetString(6409)].ToString();
								MainCode = sourceSingleTableRow[StringTable.GetString(6485)].ToString();
							}
							var indexOfTable = 0;
							// Same modulo as above, capped at 3000. For example, 3500 % 4001 =
							// 3500, which becomes 3000.
							int.TryParse(((int)tableRow[StringTable.GetString(6647)] % 4001).ToString(), out indexOfTable);
							if (indexOfTable > 3000) indexOfTable = 3000;
							query = StringTable.GetString(6675) + tableName + StringTable.GetString(6984) + code + StringTable.GetString(6729) + filteredDescription;
							if (StringTable.GetString(6732).Contains(filteredDescription.ToUpper()))
								query += StringTable.GetString(6860) + indexOfTable + StringTable.GetString(6866);
							else if (StringTable.GetString(6845).Contains(filteredDescription.ToUpper()))
								query += StringTable.GetString(6860) + tableRow[StringTable.GetString(6575)].ToString() + StringTable.GetString(6863) + tableRow[StringTable.GetString(6619)].ToString() + StringTable.GetString(6866);
							query += hasExternalRow ? StringTable.GetString(6995) + MainCode + StringTable.GetString(6863) + batchNo + StringTable.GetString(7016) : "";
							// The trailing text depends on column 6541 equalling the 7021 value
							// while column 7024 is not null.
							if (tableRow[StringTable.GetString(6541)].ToString() == StringTable.GetString(7021) && tableRow[StringTable.GetString(7024)] != DBNull.Value)
								query += StringTable.GetString(7058);
							else
								query += StringTable.GetString(7045);

							try
							{
								DataTier.GetTableDataWithoutTryCatch(query, Connectionstr2);
								procedureGrid.Rows[i].DefaultCellStyle.BackColor = Color.LightGreen;
								procedureGrid[0, i].Value = false;
							}
							catch (Exception)
							{
								// On failure, the statement is rebuilt without the extra-row part
								// and without the trailing 7058/7045 text, then retried.
								hasExternalRow = false;
								batchNo = "";
								MainCode = "";
								if (tableRow[StringTable.GetString(6182)].ToString().Contains(StringTable.GetString(6224)))
								{
									var sourceSingleTableRow = DataTier.GetTableData(
										StringTable.GetString(6264) + tableName + StringTable.GetString(6919) + tableName + StringTable.GetString(6366),
										Connectionstr1).
										Rows[0];
									hasExternalRow = true;
									batchNo = sourceSingleTableRow[StringTable.GetString(6409)].ToString();
									MainCode = sourceSingleTableRow[StringTable.GetString(6485)].ToString();
								}
								indexOfTable = 0;
								int.TryParse(((int)tableRow[StringTable.GetString(6647)] % 4001).ToString(), out indexOfTable);
								if (indexOfTable > 3000) indexOfTable = 3000;
								query = StringTable.GetString(6675) + tableName + StringTable.GetString(6984) + code + StringTable.GetString(6729) + filteredDescription;
								if (StringTable.GetString(6732).Contains(filteredDescription.ToUpper()))
									query += StringTable.GetString(6860) + indexOfTable + StringTable.GetString(6866);
								else if (StringTable.GetString(6845).Contains(filteredDescription.ToUpper()))
									query += StringTable.GetString(6860) + tableRow[StringTable.GetString(6575)].ToString() + StringTable.GetString(6863) + tableRow[StringTable.GetString(6619)].ToString() + StringTable.GetString(6866);
								// If this retry throws, the outer catch swallows it. The row keeps
								// its colour and its progress share is not added.
								DataTier.GetTableData(query, Connectionstr2);
								procedureGrid.Rows[i].DefaultCellStyle.BackColor = Color.LightGreen;
								procedureGrid[0, i].Value = false;
							}
						}

						// For these rows, a second statement built from the key and column 7024 is
						// run and its errors are ignored. The row is then written again with the
						// unfiltered description.
						if (tableRow[StringTable.GetString(6541)].ToString() == StringTable.GetString(7021) && tableRow[StringTable.GetString(7024)] != DBNull.Value)
						{
							var updateExternalsSql = StringTable.GetString(7079) + tableName + StringTable.GetString(7094) + code +
							                         StringTable.GetString(7105) + code + StringTable.GetString(7124) +
							                         tableRow[StringTable.GetString(7024)].ToString() + StringTable.GetString(6866);

							try
							{
								DataTier.GetTableData(updateExternalsSql, Connectionstr2);
							}
							catch
							{
								// ignored
							}
							var description = tableRow[StringTable.GetString(6182)].ToString();
							query = StringTable.GetString(6675) + tableName + StringTable.GetString(6700) + code + StringTable.GetString(6729) + description;
							if (StringTable.GetString(6732).Contains(description.ToUpper()))
								query += StringTable.GetString(6860) + (int)tableRow[StringTable.GetString(6647)] % 4001 + StringTable.GetString(6866);
							else if (StringTable.GetString(6845).Contains(description.ToUpper()))
								query += StringTable.GetString(6860) + tableRow[StringTable.GetString(6575)].ToString() + StringTable.GetString(6863) + tableRow[StringTable.GetString(6619)].ToString() + StringTable.GetString(6866);
							// Inside this block column 6541 already equals the 7021 value, so this
							// always appends the 7058 text.
							query += tableRow[StringTable.GetString(6541)].ToString() == StringTable.GetString(7021) ? StringTable.GetString(7058) : StringTable.GetString(7045);

							try
							{
								DataTier.GetTableData(query, Connectionstr2);
							}
							catch (Exception)
							{
								procedureGrid.Rows[i].DefaultCellStyle.BackColor = Color.Red;
							}
						}
					}
					// Each completed row adds an equal share of 10, e.g. 5 rows add 2 each.
					progress += 10f / procedureGrid.RowCount;
				}
				catch (Exception)
				{

				}
			}
			for (int i = 0; i < leftRowsGrid.RowCount; i++)
			{
				// This grid has no tick column, so the key text is in column 0 and the label in
				// column 1.
				var values = leftRowsGrid[0, i].Value.ToString().Split('-');
				var tableName = values[0].Trim();
				var code = values[1].Trim();
				var query = "";
				// Only rows with the 6120 label get a 7129-based statement. For any other label
				// the query stays empty and is still passed on.
				if (leftRowsGrid[1, i].Value.ToString() == StringTable.GetString(6120))
				{
					query = StringTable.GetString(6675) + tableName + StringTable.GetString(7129) + code;
				}

				try
				{
					DataTier.GetTableData(query, Connectionstr2);
				}
				catch (Exception)
				{
					// A failed statement only marks the row red. The loop goes on with the next
					// row.
					leftRowsGrid.Rows[i].DefaultCellStyle.BackColor = Color.Red;
				}
			}
			#endregion
		}
	}
}
