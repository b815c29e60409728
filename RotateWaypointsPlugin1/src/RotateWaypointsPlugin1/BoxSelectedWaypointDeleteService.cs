/*
 * Deletes a set of box-selected waypoint rows from the planner's command grid as one
 * all-or-nothing step. TryDelete filters and orders the selection, validates every row index
 * before touching the grid, and then removes the rows from the highest index down. It then checks
 * that the remaining rows match a precomputed prediction and refreshes the map. If removal,
 * verification or refresh fails, the removed rows are put back at their original indexes. The
 * planner's quickadd flag is restored on every path out of the removal loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RotateWaypointsPlugin1
{
    internal static class BoxSelectedWaypointDeleteService
    {
        public static bool TryDelete(MissionPlanner.GCSViews.FlightPlanner planner, IEnumerable<BoxSelectedWaypointInfo> selectedPoints, out int deletedCount, out string error)
        {
            deletedCount = 0;
            error = null;

            if (planner == null || planner.Commands == null)
            {
                error = "Mission Planner FlightPlanner/Commands 不可用。";
                return false;
            }

            DataGridView grid = planner.Commands;
            // Drops null entries, entries with PointNo 0 or below, and negative rows, then keeps
            // one entry per row and sorts descending. For example, rows 3, 5, 3 become 5, 3.
            List<BoxSelectedWaypointInfo> safe = (selectedPoints ?? Enumerable.Empty<BoxSelectedWaypointInfo>())
                .Where(x => x != null && x.PointNo > 0 && x.RowIndex >= 0)
                .GroupBy(x => x.RowIndex)
                .Select(g => g.First())
                .OrderByDescending(x => x.RowIndex)
                .ToList();

            if (safe.Count == 0)
            {
                error = "框选范围内没有可删除的普通航点；Home 不允许删除。";
                return false;
            }

            // This holds the rows as they are before deletion. Once the selected rows are filtered
            // out of it, it becomes the predicted result.
            List<DataGridViewRow> expectedRows = GetMissionRows(grid);
            Dictionary<int, DataGridViewRow> selectedRows = new Dictionary<int, DataGridViewRow>();
            for (int i = 0; i < safe.Count; i++)
            {
                int rowIndex = safe[i].RowIndex;
                // Every index is checked before any mutation, so rejecting the selection here
                // leaves the grid unchanged.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                {
                    error = "航点表格已发生变化，请重新框选后再删除。";
                    return false;
                }
                DataGridViewRow row = grid.Rows[rowIndex];
                if (row == null || row.IsNewRow)
                {
                    error = "框选结果包含无效表格行，请重新框选后再删除。";
                    return false;
                }
                selectedRows[rowIndex] = row;
            }

            // Rows are matched by reference, so the predicted survivors keep their original
            // relative order.
            expectedRows = expectedRows.Where(row => !selectedRows.Values.Contains(row)).ToList();

            List<RemovedRow> removed = new List<RemovedRow>(safe.Count);
            // quickadd is put back in the catch before rollback, and again in finally.
            bool oldQuickAdd = planner.quickadd;
            try
            {
                planner.updateUndoBuffer(true);
                planner.quickadd = true;
                grid.CurrentCell = null;

                for (int i = 0; i < safe.Count; i++)
                {
                    int rowIndex = safe[i].RowIndex;
                    DataGridViewRow row = grid.Rows[rowIndex];
                    // Descending order keeps the pending indexes valid. Removing row 5 before row
                    // 3 means row 3 has not shifted.
                    grid.Rows.RemoveAt(rowIndex);
                    removed.Add(new RemovedRow { OriginalIndex = rowIndex, Row = row });
                }
            }
            catch (Exception ex)
            {
                planner.quickadd = oldQuickAdd;
                TryRollbackRows(grid, removed);
                TryRefresh(planner);
                error = "删除航点失败，已恢复原航点：\r\n" + ex.Message;
                return false;
            }
            finally
            {
                planner.quickadd = oldQuickAdd;
            }

            // If any removal went wrong without throwing, the rows here will differ from the
            // prediction, and the deletion is undone.
            List<DataGridViewRow> actualRows = GetMissionRows(grid);
            if (!RowsMatchExpected(actualRows, expectedRows))
            {
                TryRollbackRows(grid, removed);
                TryRefresh(planner);
                error = "删除结果校验失败，已恢复原航点。没有提交任何删除结果。";
                return false;
            }

            try
            {
                grid.ClearSelection();
                planner.writeKML();
            }
            catch (Exception ex)
            {
                TryRollbackRows(grid, removed);
                TryRefresh(planner);
                error = "删除后的地图刷新失败，已恢复原航点：\r\n" + ex.Message;
                return false;
            }

            deletedCount = removed.Count;
            // Any failure in this recording call is ignored, because the deletion is already
            // committed and the method reports success.
            try { CommercialUndoCoordinator.RecordMpNativeStep("MiddleButtonBoxDelete"); } catch { }
            return true;
        }

        private static List<DataGridViewRow> GetMissionRows(DataGridView grid)
        {
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            if (grid == null) return rows;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row != null && !row.IsNewRow) rows.Add(row);
            }
            return rows;
        }

        private static bool RowsMatchExpected(IList<DataGridViewRow> actual, IList<DataGridViewRow> expected)
        {
            // Counts must be equal, and each position must hold either the same row object or a
            // row with identical contents.
            if (actual == null || expected == null || actual.Count != expected.Count) return false;
            for (int i = 0; i < actual.Count; i++)
            {
                if (!object.ReferenceEquals(actual[i], expected[i]) && !RowsHaveSameValues(actual[i], expected[i]))
                    return false;
            }
            return true;
        }

        private static bool RowsHaveSameValues(DataGridViewRow a, DataGridViewRow b)
        {
            if (a == null || b == null || a.Cells.Count != b.Cells.Count) return false;
            // The static Equals treats two null tags as equal and calls the instance Equals
            // otherwise.
            if (!Equals(a.Tag, b.Tag)) return false;
            for (int c = 0; c < a.Cells.Count; c++)
            {
                DataGridViewCell cellA = a.Cells[c];
                DataGridViewCell cellB = b.Cells[c];
                if (!Equals(cellA.Value, cellB.Value) || !Equals(cellA.Tag, cellB.Tag)) return false;
            }
            return true;
        }

        private static void TryRollbackRows(DataGridView grid, IList<RemovedRow> removed)
        {
            if (grid == null || removed == null || removed.Count == 0) return;
            // Rows are reinserted in ascending original index. With rows 3 and 5 removed, row 3
            // goes back first, so index 5 is correct again when row 5 is inserted.
            foreach (RemovedRow item in removed.OrderBy(x => x.OriginalIndex))
            {
                try
                {
                    if (item == null || item.Row == null) continue;
                    int index = item.OriginalIndex;
                    // When user row-adding is on, the index is capped so that the trailing new-row
                    // placeholder stays last.
                    int max = grid.AllowUserToAddRows ? Math.Max(0, grid.Rows.Count - 1) : grid.Rows.Count;
                    if (index < 0) index = 0;
                    if (index > max) index = max;
                    // Only rows that are no longer attached to a grid are inserted, which prevents
                    // inserting one twice. Any failure for one row is skipped, and the remaining
                    // rows are still attempted.
                    if (item.Row.DataGridView == null)
                        grid.Rows.Insert(index, item.Row);
                }
                catch { }
            }
        }

        private static void TryRefresh(MissionPlanner.GCSViews.FlightPlanner planner)
        {
            // Errors are swallowed, because this runs while an earlier failure is already being
            // reported.
            try { if (planner != null) planner.writeKML(); } catch { }
        }

        /// <summary>
        /// Pairs each removed row with the index it held at the moment of its removal, for use by
        /// rollback.
        /// </summary>
        private sealed class RemovedRow
        {
            public int OriginalIndex;
            public DataGridViewRow Row;
        }
    }
}
