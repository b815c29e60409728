/*
 * Keeps one shared record of a waypoint chain built from bearings and distances, together with the
 * grid rows that show each point, so that later appends, row deletions and dragged points can
 * rebuild the chain from the same origin. TryPrepare computes a new plan without touching the
 * shared state, and Commit installs it once the caller knows which rows the new points went into.
 * Row deletions rebuild the plan in place, while moves run in two steps: TryMoveOwnedPoint
 * computes a result and CommitMovement applies it only if the revision has not changed since.
 * Rebuilds keep each point's design north/east offsets and recompute legs, coordinates and
 * observations from them via TryNormalizePlanFromMotherPoints. Every read and write of the shared
 * state and the revision counter happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using MissionPlanner.Plugin;
using MissionPlanner.Controls;
using MissionPlanner.Utilities;
using MissionPlanner;
using MissionPlanner.ArduPilot;
using System.Linq;
using System.Globalization;
using Label = System.Windows.Forms.Label;


namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Static, so the process holds at most one session, bound to the grid instance it was
    /// committed for; calls naming another grid find no session.
    /// </summary>
    internal static class HighPrecisionGenerationSession
    {
        /// <summary>
        /// One already-owned row whose formatted latitude, longitude text or altitude differs
        /// between the previous plan and an appended plan, so the caller can rewrite that row.
        /// </summary>
        internal sealed class ExistingPointRewrite
        {
            internal int RowIndex;
            internal WmpatHighPrecisionMathApi.ChainPoint OldPoint;
            internal WmpatHighPrecisionMathApi.ChainPoint NewPoint;
        }

        /// <summary>
        /// Output of TryPrepare or TryCreateCurrentPreparedSnapshot, handed to Commit; it holds the
        /// full leg lists (old plus new), the rows already owned and the plan they belong to.
        /// </summary>
        internal sealed class PreparedGeneration
        {
            /// <summary>
            /// Taken from NextRevision when prepared, or copied from the session for a snapshot;
            /// Commit stores it as the session revision.
            /// </summary>
            internal long Revision;
            internal DataGridView Grid;
            internal double OriginLatitude;
            internal double OriginLongitude;
            internal double OriginAltitude;
            internal double DefaultWaypointAltitude;
            internal List<double> Bearings;
            internal List<double> Distances;
            /// <summary>
            /// Rows of the points that already existed before this generation; Commit appends the
            /// rows of the new points after them.
            /// </summary>
            internal List<int> ExistingRowIndices;
            internal bool ContinuedExistingSession;
            /// <summary>
            /// Number of legs the session held before this generation; for example, a session of 3
            /// legs plus 2 new legs gives 3, so plan points from index 3 on are the new ones.
            /// </summary>
            internal int PlanOffset;
            internal WmpatHighPrecisionMathApi.ChainResult Plan;
            internal List<ExistingPointRewrite> Rewrites;
        }


        /// <summary>
        /// Returned only when the deleted block contained owned rows; RemovedPlanIndex is the
        /// lowest plan index that was removed.
        /// </summary>
        internal sealed class DeletionRebuildResult
        {
            internal bool RemovedOwnedPoint;
            internal int RemovedPlanIndex;
            internal double OriginLatitude;
            internal double OriginLongitude;
            internal double OriginAltitude;
            internal double DefaultWaypointAltitude;
            internal List<int> RowIndices;
            internal WmpatHighPrecisionMathApi.ChainResult Plan;
        }

        /// <summary>
        /// A move that has been computed but not yet applied; BaseRevision is the session revision
        /// it was computed from, and CommitMovement checks it before applying.
        /// </summary>
        internal sealed class MovementRebuildResult
        {
            internal long BaseRevision;
            internal long NewRevision;
            internal int MovedPlanIndex;
            internal double OriginLatitude;
            internal double OriginLongitude;
            internal double OriginAltitude;
            internal double DefaultWaypointAltitude;
            internal List<double> Bearings;
            internal List<double> Distances;
            internal List<int> RowIndices;
            internal WmpatHighPrecisionMathApi.ChainResult Plan;
        }

        /// <summary>
        /// Committed state: RowIndices[i] is the grid row showing Plan.Points[i], and origin plus
        /// design offsets define every point.
        /// </summary>
        private sealed class SessionState
        {
            internal long Revision;
            internal DataGridView Grid;
            internal double OriginLatitude;
            internal double OriginLongitude;
            internal double OriginAltitude;
            internal double DefaultWaypointAltitude;
            internal List<double> Bearings = new List<double>();
            internal List<double> Distances = new List<double>();
            internal List<int> RowIndices = new List<int>();
            internal WmpatHighPrecisionMathApi.ChainResult Plan;
        }

        /// <summary>
        /// Guards Current and NextRevision.
        /// </summary>
        private static readonly object Sync = new object();
        private static SessionState Current;
        /// <summary>
        /// Starts at 1, and each prepare, deletion with changed rows and computed move takes the
        /// next value, so every new state gets a revision no earlier state had.
        /// </summary>
        private static long NextRevision = 1;

        /// <summary>
        /// Builds the plan for new legs: it appends to the current session when that session still
        /// matches the grid and ends at baseRowIndex, and otherwise it starts a new chain at the
        /// base point. On failure, prepared is null and failure holds the reason.
        /// </summary>
        internal static bool TryPrepare(
            DataGridView grid,
            int colLat,
            int colLng,
            int colAlt,
            int baseRowIndex,
            double baseLatitude,
            double baseLongitude,
            double baseAltitude,
            double defaultWaypointAltitude,
            IList<double> newBearings,
            IList<double> newDistances,
            int coordinateDecimals,
            out PreparedGeneration prepared,
            out string failure)
        {
            prepared = null;
            failure = null;
            // Empty or mismatched leg lists are rejected before the lock is taken.
            if (grid == null || newBearings == null || newDistances == null ||
                newBearings.Count == 0 || newBearings.Count != newDistances.Count)
            {
                failure = "HighPrecision session input is invalid.";
                return false;
            }

            lock (Sync)
            {
                // Continuation requires the same grid, the last owned row equal to baseRowIndex,
                // and every owned row still showing its planned coordinates.
                bool continuation = IsContinuationValid(Current, grid, colLat, colLng, colAlt, baseRowIndex, coordinateDecimals);
                var allBearings = new List<double>();
                var allDistances = new List<double>();
                var rowIndices = new List<int>();
                double originLat = baseLatitude;
                double originLon = baseLongitude;
                double originAlt = baseAltitude;
                double defaultAlt = defaultWaypointAltitude;
                int offset = 0;
                WmpatHighPrecisionMathApi.ChainResult previousPlan = null;
                // When continuing, the base position and default altitude passed in are ignored,
                // so the whole chain stays relative to the session's first origin.
                if (continuation)
                {
                    allBearings.AddRange(Current.Bearings);
                    allDistances.AddRange(Current.Distances);
                    rowIndices.AddRange(Current.RowIndices);
                    originLat = Current.OriginLatitude;
                    originLon = Current.OriginLongitude;
                    originAlt = Current.OriginAltitude;
                    defaultAlt = Current.DefaultWaypointAltitude;
                    offset = Current.Bearings.Count;
                    previousPlan = Current.Plan;
                }

                // allBearings and allDistances always end up holding the full chain; they feed
                // fresh generation and are stored on commit.
                for (int i = 0; i < newBearings.Count; i++)
                {
                    allBearings.Add(newBearings[i]);
                    allDistances.Add(newDistances[i]);
                }

                WmpatHighPrecisionMathApi.ChainResult plan;
                bool ok;
                // Appending hands the math API only the new legs plus the existing points, while
                // fresh generation recomputes every leg from the origin.
                if (continuation && previousPlan != null)
                {
                    ok = WmpatHighPrecisionMathApi.TryAppendMotherProjectedChain(
                        originLat,
                        originLon,
                        originAlt,
                        defaultAlt,
                        previousPlan.Points,
                        newBearings,
                        newDistances,
                        coordinateDecimals,
                        out plan,
                        out failure);
                }
                else
                {
                    ok = WmpatHighPrecisionMathApi.TryGenerateChain(
                        originLat,
                        originLon,
                        originAlt,
                        defaultAlt,
                        allBearings,
                        allDistances,
                        coordinateDecimals,
                        WmpatHighPrecisionMathApi.Contract.HighPrecisionMotherProjection,
                        out plan,
                        out failure);
                }

                // failure was set by the math API call, and nothing shared has been changed.
                if (!ok)
                    return false;

                var rewrites = new List<ExistingPointRewrite>();
                // The append may change earlier points, so each old point is compared with the
                // point at the same index in the new plan, and only rows whose text or altitude
                // changed are listed.
                if (continuation && previousPlan != null)
                {
                    // The smallest of the four counts bounds the loop, so no list is indexed past
                    // its end.
                    int comparableCount = Math.Min(
                        Math.Min(offset, previousPlan.Points.Count),
                        Math.Min(rowIndices.Count, plan.Points.Count));
                    for (int i = 0; i < comparableCount; i++)
                    {
                        var oldPoint = previousPlan.Points[i];
                        var newPoint = plan.Points[i];
                        if (!SameObservation(oldPoint, newPoint))
                        {
                            rewrites.Add(new ExistingPointRewrite
                            {
                                RowIndex = rowIndices[i],
                                OldPoint = oldPoint,
                                NewPoint = newPoint
                            });
                        }
                    }
                }

                // The revision is consumed here even if Commit is never called.
                prepared = new PreparedGeneration
                {
                    Revision = NextRevision++,
                    Grid = grid,
                    OriginLatitude = originLat,
                    OriginLongitude = originLon,
                    OriginAltitude = originAlt,
                    DefaultWaypointAltitude = defaultAlt,
                    Bearings = allBearings,
                    Distances = allDistances,
                    ExistingRowIndices = rowIndices,
                    ContinuedExistingSession = continuation,
                    PlanOffset = offset,
                    Plan = plan,
                    Rewrites = rewrites
                };
                return true;
            }
        }

        /// <summary>
        /// Installs a prepared generation as the session. newlyInsertedRows are appended in order
        /// after the existing rows, so they must match the plan points from PlanOffset on; if the
        /// counts end up unequal, the snapshot, validation and continuation checks later refuse the
        /// session.
        /// </summary>
        internal static void Commit(PreparedGeneration prepared, IList<int> newlyInsertedRows)
        {
            if (prepared == null || prepared.Grid == null || prepared.Plan == null)
                return;

            lock (Sync)
            {
                // The lists are copied so later changes to prepared do not reach the session; the
                // plan object itself is shared.
                var next = new SessionState
                {
                    Revision = prepared.Revision,
                    Grid = prepared.Grid,
                    OriginLatitude = prepared.OriginLatitude,
                    OriginLongitude = prepared.OriginLongitude,
                    OriginAltitude = prepared.OriginAltitude,
                    DefaultWaypointAltitude = prepared.DefaultWaypointAltitude,
                    Bearings = new List<double>(prepared.Bearings),
                    Distances = new List<double>(prepared.Distances),
                    RowIndices = new List<int>(prepared.ExistingRowIndices),
                    Plan = prepared.Plan
                };

                // A null list adds no rows, leaving only the existing row indices.
                if (newlyInsertedRows != null)
                {
                    for (int i = 0; i < newlyInsertedRows.Count; i++)
                        next.RowIndices.Add(newlyInsertedRows[i]);
                }

                Current = next;
            }
        }

        /// <summary>
        /// Describes the current session as a generation with no new points: the offset equals the
        /// point count and there are no rewrites. It fails unless the session belongs to this grid
        /// and has one row per point.
        /// </summary>
        internal static bool TryCreateCurrentPreparedSnapshot(DataGridView grid, out PreparedGeneration snapshot)
        {
            snapshot = null;
            lock (Sync)
            {
                var session = Current;
                if (session == null || session.Grid == null || grid == null || !ReferenceEquals(session.Grid, grid) ||
                    session.Plan == null || session.Plan.Points == null || session.RowIndices == null ||
                    session.RowIndices.Count == 0 || session.RowIndices.Count != session.Plan.Points.Count)
                {
                    return false;
                }

                snapshot = new PreparedGeneration
                {
                    Revision = session.Revision,
                    Grid = session.Grid,
                    OriginLatitude = session.OriginLatitude,
                    OriginLongitude = session.OriginLongitude,
                    OriginAltitude = session.OriginAltitude,
                    DefaultWaypointAltitude = session.DefaultWaypointAltitude,
                    Bearings = new List<double>(session.Bearings),
                    Distances = new List<double>(session.Distances),
                    ExistingRowIndices = new List<int>(session.RowIndices),
                    ContinuedExistingSession = true,
                    PlanOffset = session.Plan.Points.Count,
                    Plan = session.Plan,
                    Rewrites = new List<ExistingPointRewrite>()
                };
                return true;
            }
        }

        /// <summary>
        /// True when a committed plan owns at least one row; it does not check which grid it
        /// belongs to or whether the rows are intact.
        /// </summary>
        internal static bool HasPending
        {
            get
            {
                lock (Sync)
                {
                    return Current != null && Current.Plan != null &&
                           Current.RowIndices != null && Current.RowIndices.Count > 0;
                }
            }
        }

        /// <summary>
        /// Reacts to a block of grid rows being removed. It returns true with a null rebuild when
        /// there is nothing to do, updates only row numbers when no owned row was hit, and
        /// otherwise drops the hit points and rebuilds the plan. It returns false only for an
        /// invalid event or a failed rebuild.
        /// </summary>
        internal static bool TryHandleRowsRemoved(DataGridView grid, int removedRowIndex, int removedRowCount, int coordinateDecimals, out DeletionRebuildResult rebuild, out string failure)
        {
            rebuild = null;
            failure = null;
            lock (Sync)
            {
                var session = Current;
                if (session == null || session.Grid == null || grid == null || !ReferenceEquals(session.Grid, grid) ||
                    session.RowIndices == null || session.RowIndices.Count == 0 || session.Plan == null || session.Plan.Points == null)
                {
                    // No session, or a session for another grid, is not an error.
                    return true;
                }
                if (removedRowIndex < 0 || removedRowCount <= 0)
                {
                    failure = "HighPrecision row-deletion event is invalid.";
                    return false;
                }

                // Computed in long so that index plus count cannot overflow; for example, index 5
                // and count 3 give the block 5..7.
                long removedEnd = (long)removedRowIndex + removedRowCount - 1L;
                int removedEndClamped = removedEnd > int.MaxValue ? int.MaxValue : (int)removedEnd;
                var removedPlanIndices = new List<int>();
                // Plan indices are collected in ascending order because i increases.
                for (int i = 0; i < session.RowIndices.Count; i++)
                {
                    int bound = session.RowIndices[i];
                    if (bound >= removedRowIndex && bound <= removedEndClamped)
                        removedPlanIndices.Add(i);
                }

                // When no owned row was deleted, only the owned rows below the block move up. For
                // example, owned rows 2 and 9 with rows 4..6 deleted become 2 and 6. The plan stays
                // as it is, and the revision is bumped because the row indices changed.
                if (removedPlanIndices.Count == 0)
                {
                    session.Revision = NextRevision++;
                    for (int i = 0; i < session.RowIndices.Count; i++)
                    {
                        int bound = session.RowIndices[i];
                        if (bound > removedEndClamped)
                            session.RowIndices[i] = bound - removedRowCount;
                    }
                    return true;
                }

                // Surviving points keep their design offsets, so they stay where they were, and
                // the leg that led into the removed point is recomputed from the previous
                // surviving point.
                var sourcePoints = new List<WmpatHighPrecisionMathApi.ChainPoint>();
                for (int i = 0; i < session.Plan.Points.Count; i++)
                {
                    if (!removedPlanIndices.Contains(i))
                        sourcePoints.Add(ClonePoint(session.Plan.Points[i]));
                }

                var rowIndices = new List<int>(session.RowIndices);
                // Removal runs from the highest plan index down, so the indices still to be
                // removed keep their positions.
                for (int i = removedPlanIndices.Count - 1; i >= 0; i--)
                {
                    int index = removedPlanIndices[i];
                    if (index >= 0 && index < rowIndices.Count)
                        rowIndices.RemoveAt(index);
                }
                // For example, owned rows 2, 5 and 9 with row 5 deleted: plan index 1 goes, and
                // the rows become 2 and 8.
                for (int i = 0; i < rowIndices.Count; i++)
                {
                    int row = rowIndices[i];
                    if (row > removedEndClamped)
                        rowIndices[i] = row - removedRowCount;
                }

                WmpatHighPrecisionMathApi.ChainResult normalized;
                List<double> bearings;
                List<double> distances;
                // On failure the session is left exactly as it was, including its old row indices.
                if (!TryNormalizePlanFromMotherPoints(session, sourcePoints, coordinateDecimals,
                        out normalized, out bearings, out distances, out failure))
                {
                    return false;
                }

                // The session is changed directly under a new revision, so any
                // MovementRebuildResult computed earlier is rejected by CommitMovement.
                session.Revision = NextRevision++;
                session.Bearings = bearings;
                session.Distances = distances;
                session.RowIndices = rowIndices;
                session.Plan = normalized;

                rebuild = new DeletionRebuildResult
                {
                    RemovedOwnedPoint = true,
                    RemovedPlanIndex = removedPlanIndices[0],
                    OriginLatitude = session.OriginLatitude,
                    OriginLongitude = session.OriginLongitude,
                    OriginAltitude = session.OriginAltitude,
                    DefaultWaypointAltitude = session.DefaultWaypointAltitude,
                    RowIndices = new List<int>(session.RowIndices),
                    Plan = normalized
                };
                return true;
            }
        }

        /// <summary>
        /// Computes, without applying it, the plan that results from dragging one owned point to a
        /// new latitude and longitude. Only that point's design offsets change, so only the legs
        /// into and out of it differ; the caller applies the result and then calls CommitMovement.
        /// </summary>
        internal static bool TryMoveOwnedPoint(int planIndex, double latitude, double longitude, int coordinateDecimals, out MovementRebuildResult rebuild, out string failure)
        {
            rebuild = null;
            failure = null;
            lock (Sync)
            {
                var session = Current;
                if (session == null || session.Plan == null || session.Plan.Points == null ||
                    session.RowIndices == null || session.RowIndices.Count != session.Plan.Points.Count ||
                    planIndex < 0 || planIndex >= session.Plan.Points.Count)
                {
                    failure = "HighPrecision move target is not owned by the current mother session.";
                    return false;
                }

                decimal north;
                decimal east;
                var target = session.Plan.Points[planIndex];
                // The inverse projection is solved near the point's current offsets; it fails when
                // the dragged position has no single answer there.
                if (!WmpatHighPrecisionMathApi.TryUnprojectMotherStateNearReference(
                        session.OriginLatitude, session.OriginLongitude, latitude, longitude,
                        target.DesignNorthMeters, target.DesignEastMeters, out north, out east))
                {
                    failure = "Dragged waypoint lies outside the single-valued HighPrecision inverse-projection domain.";
                    return false;
                }

                // Works on clones so the session plan stays untouched until CommitMovement.
                var points = new List<WmpatHighPrecisionMathApi.ChainPoint>();
                for (int i = 0; i < session.Plan.Points.Count; i++)
                    points.Add(ClonePoint(session.Plan.Points[i]));
                points[planIndex].DesignNorthMeters = north;
                points[planIndex].DesignEastMeters = east;

                WmpatHighPrecisionMathApi.ChainResult normalized;
                List<double> bearings;
                List<double> distances;
                if (!TryNormalizePlanFromMotherPoints(session, points, coordinateDecimals,
                        out normalized, out bearings, out distances, out failure))
                {
                    return false;
                }

                // The new revision is reserved now, and BaseRevision records the state this result
                // was computed from.
                rebuild = new MovementRebuildResult
                {
                    BaseRevision = session.Revision,
                    NewRevision = NextRevision++,
                    MovedPlanIndex = planIndex,
                    OriginLatitude = session.OriginLatitude,
                    OriginLongitude = session.OriginLongitude,
                    OriginAltitude = session.OriginAltitude,
                    DefaultWaypointAltitude = session.DefaultWaypointAltitude,
                    Bearings = bearings,
                    Distances = distances,
                    RowIndices = new List<int>(session.RowIndices),
                    Plan = normalized
                };
                return true;
            }
        }

        /// <summary>
        /// Applies a computed move only if the session still has the revision it was computed from
        /// and the same number of owned rows; a deletion, new commit or reset in between makes it
        /// return false.
        /// </summary>
        internal static bool CommitMovement(MovementRebuildResult rebuild)
        {
            if (rebuild == null || rebuild.Plan == null || rebuild.RowIndices == null ||
                rebuild.Bearings == null || rebuild.Distances == null)
            {
                return false;
            }

            lock (Sync)
            {
                if (Current == null || Current.Revision != rebuild.BaseRevision ||
                    Current.RowIndices == null || Current.RowIndices.Count != rebuild.RowIndices.Count)
                {
                    return false;
                }

                Current.Revision = rebuild.NewRevision;
                Current.Bearings = new List<double>(rebuild.Bearings);
                Current.Distances = new List<double>(rebuild.Distances);
                Current.RowIndices = new List<int>(rebuild.RowIndices);
                Current.Plan = rebuild.Plan;
                return true;
            }
        }

        /// <summary>
        /// Maps a plan index to its grid row; returns false when the index is out of range or the
        /// stored row is negative.
        /// </summary>
        internal static bool TryGetOwnedRowIndex(int planIndex, out int rowIndex)
        {
            rowIndex = -1;
            lock (Sync)
            {
                if (Current == null || Current.RowIndices == null ||
                    planIndex < 0 || planIndex >= Current.RowIndices.Count)
                {
                    return false;
                }
                rowIndex = Current.RowIndices[planIndex];
                return rowIndex >= 0;
            }
        }

        /// <summary>
        /// Checks that every owned row of this grid still shows its planned latitude, longitude and
        /// altitude; ownedRowCount is set only when all of them match.
        /// </summary>
        internal static bool TryValidateCurrentRows(DataGridView grid, int colLat, int colLng, int colAlt, int coordinateDecimals, out int ownedRowCount)
        {
            ownedRowCount = 0;
            if (grid == null || grid.IsDisposed)
                return false;

            lock (Sync)
            {
                var session = Current;
                if (session == null || session.Grid == null || !ReferenceEquals(session.Grid, grid) ||
                    session.Plan == null || session.RowIndices == null || session.RowIndices.Count == 0 ||
                    session.RowIndices.Count != session.Plan.Points.Count)
                {
                    return false;
                }

                for (int i = 0; i < session.RowIndices.Count; i++)
                {
                    int rowIndex = session.RowIndices[i];
                    var expected = session.Plan.Points[i];
                    if (!IsOwnedObservationIntact(grid, rowIndex, colLat, colLng, colAlt, expected, coordinateDecimals))
                        return false;
                }

                ownedRowCount = session.RowIndices.Count;
                return true;
            }
        }

        /// <summary>
        /// Rebuilds a plan from design offsets in list order. Each point is projected from the
        /// session origin, its leg is measured from the previous point's offsets (the first from
        /// 0,0), and its observation fields are measured from the previous projected point (the
        /// first from the origin). It does not modify the session.
        /// </summary>
        private static bool TryNormalizePlanFromMotherPoints(
            SessionState session,
            IList<WmpatHighPrecisionMathApi.ChainPoint> sourcePoints,
            int coordinateDecimals,
            out WmpatHighPrecisionMathApi.ChainResult plan,
            out List<double> bearings,
            out List<double> distances,
            out string failure)
        {
            plan = null;
            bearings = new List<double>();
            distances = new List<double>();
            failure = null;
            if (session == null || sourcePoints == null)
            {
                failure = "HighPrecision mother-plan normalization input is invalid.";
                return false;
            }
            // Out-of-range decimals fall back to 13, the same rule SameCanonicalCoordinate uses.
            if (coordinateDecimals < 0 || coordinateDecimals > 15)
                coordinateDecimals = 13;

            var normalizedPoints = new List<WmpatHighPrecisionMathApi.ChainPoint>(sourcePoints.Count);
            // Keyed by the exact design offsets, with the origin registered first, so a point that
            // returns to the origin or to an earlier point takes that earlier altitude and marks a
            // closed loop.
            var altitudeByMotherState = new Dictionary<string, double>(StringComparer.Ordinal);
            altitudeByMotherState[BuildMotherStateKey(decimal.Zero, decimal.Zero)] = session.OriginAltitude;
            decimal designNorth = 0m;
            decimal designEast = 0m;
            double observationLatitude = session.OriginLatitude;
            double observationLongitude = session.OriginLongitude;
            double observationAltitude = session.OriginAltitude;
            bool containsClosedLoop = false;

            for (int i = 0; i < sourcePoints.Count; i++)
            {
                // The clone keeps the caller's points unmodified.
                var source = ClonePoint(sourcePoints[i]);
                if (source == null)
                {
                    failure = "HighPrecision mother-plan contains a null point.";
                    return false;
                }

                double latitude;
                double longitude;
                if (!WmpatHighPrecisionMathApi.TryProjectMotherState(
                        session.OriginLatitude,
                        session.OriginLongitude,
                        source.DesignNorthMeters,
                        source.DesignEastMeters,
                        out latitude,
                        out longitude))
                {
                    failure = "HighPrecision mother-state projection failed while rebuilding an edited mission.";
                    return false;
                }

                string motherStateKey = BuildMotherStateKey(source.DesignNorthMeters, source.DesignEastMeters);
                double reusedAltitude;
                bool reused = altitudeByMotherState.TryGetValue(motherStateKey, out reusedAltitude);
                if (reused)
                {
                    source.Altitude = reusedAltitude;
                    containsClosedLoop = true;
                }
                else
                {
                    altitudeByMotherState[motherStateKey] = source.Altitude;
                }

                // For example, previous offsets (100, 0) and current (100, 50) give a 50 m leg
                // with atan2(50, 0) = 90 degrees.
                decimal northDelta = source.DesignNorthMeters - designNorth;
                decimal eastDelta = source.DesignEastMeters - designEast;
                double relativeNorth = (double)northDelta;
                double relativeEast = (double)eastDelta;
                double distance = StableHypot(relativeNorth, relativeEast);
                // A zero-length leg gets bearing 0 instead of an atan2 result that has no
                // direction.
                double bearing = distance <= 1e-12 ? 0.0 :
                    NormalizeBearing(Math.Atan2(relativeEast, relativeNorth) * 180.0 / Math.PI);

                bearings.Add(bearing);
                distances.Add(distance);
                source.Index = i;
                source.Latitude = latitude;
                source.Longitude = longitude;
                // With 7 decimals the format is F7 in the invariant culture; this text is what
                // SameObservation and the row checks compare.
                source.LatitudeText = latitude.ToString("F" + coordinateDecimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                source.LongitudeText = longitude.ToString("F" + coordinateDecimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                source.RequestedBearingDegrees = bearing;
                source.RequestedDistanceMeters = distance;
                source.ReusedMotherState = reused;
                source.ClosedLoopHere = reused;

                // The table observation combines horizontal and altitude change: 30 m across with
                // 40 m rise gives sqrt(900 + 1600) = 50 m.
                double horizontal = WmpatHighPrecisionMathApi.MpHorizontalDistance(
                    observationLatitude, observationLongitude,
                    latitude, longitude);
                double slope = source.Altitude - observationAltitude;
                source.HorizontalObservationTargetMeters = horizontal;
                source.MpHorizontalObservationMeters = horizontal;
                source.MpTableObservationMeters = Math.Sqrt(horizontal * horizontal + slope * slope);
                source.MpInitialBearingObservationDegrees = WmpatHighPrecisionMathApi.InitialBearing(
                    observationLatitude, observationLongitude,
                    latitude, longitude);
                source.MpContinuousAzObservationDegrees = WmpatHighPrecisionMathApi.MpContinuousAz(
                    observationLatitude, observationLongitude,
                    latitude, longitude);
                normalizedPoints.Add(source);

                // The current point becomes the reference for the next leg and the next
                // observation.
                designNorth = source.DesignNorthMeters;
                designEast = source.DesignEastMeters;
                observationLatitude = latitude;
                observationLongitude = longitude;
                observationAltitude = source.Altitude;
            }

            plan = new WmpatHighPrecisionMathApi.ChainResult
            {
                EffectiveContract = WmpatHighPrecisionMathApi.Contract.HighPrecisionMotherProjection,
                ContainsClosedLoop = containsClosedLoop,
                Points = normalizedPoints.AsReadOnly()
            };
            return true;
        }

        /// <summary>
        /// Field-by-field copy, so edits to the copy never reach a shared plan; null gives null.
        /// </summary>
        private static WmpatHighPrecisionMathApi.ChainPoint ClonePoint(WmpatHighPrecisionMathApi.ChainPoint source)
        {
            if (source == null)
                return null;
            return new WmpatHighPrecisionMathApi.ChainPoint
            {
                Index = source.Index,
                Latitude = source.Latitude,
                Longitude = source.Longitude,
                Altitude = source.Altitude,
                LatitudeText = source.LatitudeText,
                LongitudeText = source.LongitudeText,
                DesignNorthMeters = source.DesignNorthMeters,
                DesignEastMeters = source.DesignEastMeters,
                RequestedBearingDegrees = source.RequestedBearingDegrees,
                RequestedDistanceMeters = source.RequestedDistanceMeters,
                HorizontalObservationTargetMeters = source.HorizontalObservationTargetMeters,
                MpHorizontalObservationMeters = source.MpHorizontalObservationMeters,
                MpTableObservationMeters = source.MpTableObservationMeters,
                MpInitialBearingObservationDegrees = source.MpInitialBearingObservationDegrees,
                MpContinuousAzObservationDegrees = source.MpContinuousAzObservationDegrees,
                ReusedMotherState = source.ReusedMotherState,
                ClosedLoopHere = source.ClosedLoopHere
            };
        }

        /// <summary>
        /// Joins both offsets with the invariant culture into one key, so altitude reuse depends on
        /// the printed decimal values being equal.
        /// </summary>
        private static string BuildMotherStateKey(decimal north, decimal east)
        {
            return north.ToString("G29", CultureInfo.InvariantCulture) + "|" + east.ToString("G29", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scales by the larger magnitude so squaring cannot overflow or underflow; for (3, 4):
        /// ratio 0.75, and 4 * sqrt(1.5625) = 5.
        /// </summary>
        private static double StableHypot(double a, double b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            if (a < b)
            {
                double swap = a;
                a = b;
                b = swap;
            }
            if (a == 0.0)
                return 0.0;
            double ratio = b / a;
            return a * Math.Sqrt(1.0 + ratio * ratio);
        }

        /// <summary>
        /// Maps any finite angle into [0, 360), for example -90 to 270; NaN and infinity become 0.
        /// The last check catches a tiny negative value that becomes exactly 360 after adding 360.
        /// </summary>
        private static double NormalizeBearing(double degrees)
        {
            if (double.IsNaN(degrees) || double.IsInfinity(degrees))
                return 0.0;
            degrees %= 360.0;
            if (degrees < 0.0)
                degrees += 360.0;
            if (degrees >= 360.0)
                degrees -= 360.0;
            return degrees;
        }

        /// <summary>
        /// Drops the session; the revision counter keeps counting, so old results still cannot
        /// match.
        /// </summary>
        internal static void Reset()
        {
            lock (Sync)
            {
                Current = null;
            }
        }

        /// <summary>
        /// Called under the lock from TryPrepare. It rejects the session unless every owned row is
        /// still in range, is not the new-row placeholder, and shows its planned values.
        /// </summary>
        private static bool IsContinuationValid(SessionState session, DataGridView grid, int colLat, int colLng, int colAlt, int baseRowIndex, int coordinateDecimals)
        {
            if (session == null || session.Grid == null || !ReferenceEquals(session.Grid, grid) ||
                session.Plan == null || session.RowIndices.Count == 0 ||
                session.RowIndices.Count != session.Plan.Points.Count)
            {
                return false;
            }

            int lastIndex = session.RowIndices.Count - 1;
            // New legs must extend from the last owned row; any other base row starts a new chain.
            if (session.RowIndices[lastIndex] != baseRowIndex)
                return false;

            for (int i = 0; i < session.RowIndices.Count; i++)
            {
                int rowIndex = session.RowIndices[i];
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                    return false;
                DataGridViewRow row = grid.Rows[rowIndex];
                if (row == null || row.IsNewRow || colLat < 0 || colLng < 0 ||
                    colLat >= row.Cells.Count || colLng >= row.Cells.Count)
                {
                    return false;
                }

                var expected = session.Plan.Points[i];
                if (!IsOwnedObservationIntact(row, colLat, colLng, colAlt, expected, coordinateDecimals))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Bounds-checks the grid and row before comparing the row's cells with the expected point.
        /// </summary>
        internal static bool IsOwnedObservationIntact(DataGridView grid, int rowIndex, int colLat, int colLng, int colAlt, WmpatHighPrecisionMathApi.ChainPoint expected, int coordinateDecimals)
        {
            if (grid == null || grid.IsDisposed || expected == null || rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return false;
            DataGridViewRow row = grid.Rows[rowIndex];
            if (row == null || row.IsNewRow)
                return false;
            return IsOwnedObservationIntact(row, colLat, colLng, colAlt, expected, coordinateDecimals);
        }

        /// <summary>
        /// The cells are compared with the parsed formatted text rather than the raw doubles, so
        /// what counts is the value the row was written with. Altitude is checked only when its
        /// column index is valid.
        /// </summary>
        private static bool IsOwnedObservationIntact(DataGridViewRow row, int colLat, int colLng, int colAlt, WmpatHighPrecisionMathApi.ChainPoint expected, int coordinateDecimals)
        {
            if (row == null || expected == null || colLat < 0 || colLng < 0 ||
                colLat >= row.Cells.Count || colLng >= row.Cells.Count)
            {
                return false;
            }

            double actualLatitude;
            double actualLongitude;
            double expectedLatitude;
            double expectedLongitude;
            if (!TryReadFiniteCellDouble(row.Cells[colLat], out actualLatitude) ||
                !TryReadFiniteCellDouble(row.Cells[colLng], out actualLongitude) ||
                !double.TryParse(expected.LatitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out expectedLatitude) ||
                !double.TryParse(expected.LongitudeText, NumberStyles.Float, CultureInfo.InvariantCulture, out expectedLongitude))
            {
                return false;
            }

            if (!SameCanonicalCoordinate(actualLatitude, expectedLatitude, coordinateDecimals, false) ||
                !SameCanonicalCoordinate(actualLongitude, expectedLongitude, coordinateDecimals, true))
            {
                return false;
            }

            if (colAlt >= 0 && colAlt < row.Cells.Count)
            {
                double actualAltitude;
                if (!TryReadFiniteCellDouble(row.Cells[colAlt], out actualAltitude))
                    return false;
                // The relative tolerance is 1e-12 of the larger magnitude with a floor of 1e-9; at
                // 100 m this gives max(1e-9, 1e-10) = 1e-9.
                double tolerance = Math.Max(1e-9, Math.Max(Math.Abs(actualAltitude), Math.Abs(expected.Altitude)) * 1e-12);
                if (Math.Abs(actualAltitude - expected.Altitude) > tolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Double, float and decimal cell values are taken directly, and anything else is parsed as
        /// invariant text; NaN or infinity counts as unreadable.
        /// </summary>
        private static bool TryReadFiniteCellDouble(DataGridViewCell cell, out double value)
        {
            value = double.NaN;
            if (cell == null || cell.Value == null)
                return false;
            object raw = cell.Value;
            if (raw is double)
                value = (double)raw;
            else if (raw is float)
                value = (float)raw;
            else if (raw is decimal)
                value = (double)(decimal)raw;
            else if (!double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return false;
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Compares within half a unit of the last printed decimal, or two units of double rounding
        /// if that is larger; 7 decimals give 5e-8. For longitude the difference is wrapped into
        /// [-180, 180), so 180 and -180 match.
        /// </summary>
        private static bool SameCanonicalCoordinate(double actual, double expected, int coordinateDecimals, bool longitude)
        {
            if (double.IsNaN(actual) || double.IsInfinity(actual) ||
                double.IsNaN(expected) || double.IsInfinity(expected))
            {
                return false;
            }
            if (coordinateDecimals < 0 || coordinateDecimals > 15)
                coordinateDecimals = 13;

            double difference = actual - expected;
            if (longitude)
            {
                difference %= 360.0;
                if (difference < -180.0) difference += 360.0;
                if (difference >= 180.0) difference -= 360.0;
            }

            double decimalHalfStep = 0.5 * Math.Pow(10.0, -coordinateDecimals);
            double binaryRound = 2.0 * Math.Pow(2.0, -52) * Math.Max(1.0, Math.Abs(expected));
            double tolerance = Math.Max(decimalHalfStep, binaryRound);
            return Math.Abs(difference) <= tolerance;
        }

        /// <summary>
        /// Exact comparison of formatted text and altitude; two nulls count as the same, and a
        /// single null does not.
        /// </summary>
        private static bool SameObservation(WmpatHighPrecisionMathApi.ChainPoint a, WmpatHighPrecisionMathApi.ChainPoint b)
        {
            if (a == null || b == null)
                return ReferenceEquals(a, b);
            return string.Equals(a.LatitudeText, b.LatitudeText, StringComparison.Ordinal) &&
                   string.Equals(a.LongitudeText, b.LongitudeText, StringComparison.Ordinal) &&
                   a.Altitude.Equals(b.Altitude);
        }
    }
}
