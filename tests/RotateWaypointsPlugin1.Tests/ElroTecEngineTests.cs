using System;
using ElroTec;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    public class ElroTecEngineTests
    {
        // Take-off planning as LandingPointGeneratorForm.5.cs sets it up: Home, the first two
        // task points at flight altitude, wind, waypoint radius and the Mode-2 slope slots.
        [Fact]
        public unsafe void Mode2TakeoffApproachPassesVerifyHardAll()
        {
            using (var engine = new ElroTecEngine(256, 32, 1, 256, 8))
            {
                const double homeLat = 30.0, homeLon = 120.0, homeAlt = 10.0, flightAlt = 100.0;
                const double slopePercent = 8.0, waypointRadius = 30.0;
                var homeGeo = new World9.GeoCoordinate(World9.DegToRad(homeLat), World9.DegToRad(homeLon), homeAlt);
                var p = new Energy9.Parameters
                {
                    MaxSlope = ElroTecEngine.ResolveMode2HardSlopeFraction93(slopePercent),
                    PhiMin = 90.25 * Math.PI / 180.0,
                    PhiMax = Math.PI,
                    LambdaSlope = 1.0,
                    LambdaAngle = 0.1,
                    LambdaLength = 0.01,
                    LambdaConstraint = 1.0
                };
                var qp = new QuantumSystem9.QuantumParams { HbarEff = 1.0, KineticCoeff = 0.01, SlopeEnergyThreshold = 0.5 };
                engine.InitializeModel(homeGeo, p, qp);

                double* env = engine.GetEnvironmentPointer();
                double p1Lat = 30.02, p1Lon = 120.02, p2Lat = 30.04, p2Lon = 120.03;
                env[0] = homeGeo.LatitudeRad; env[1] = homeGeo.LongitudeRad; env[2] = homeAlt;
                env[3] = World9.DegToRad(p1Lat); env[4] = World9.DegToRad(p1Lon); env[5] = flightAlt;
                env[6] = 1.0; env[7] = World9.DegToRad(270.0);
                env[20] = waypointRadius;
                env[23] = 1.0; env[24] = 0.0; env[25] = 0.0; env[26] = slopePercent / 100.0; env[27] = 1.0;
                engine.SetObstacleCount(0);

                World9.EnuVector p1, p2;
                var g1 = new World9.GeoCoordinate(World9.DegToRad(p1Lat), World9.DegToRad(p1Lon), homeAlt + flightAlt);
                var g2 = new World9.GeoCoordinate(World9.DegToRad(p2Lat), World9.DegToRad(p2Lon), homeAlt + flightAlt);
                engine.GetWorld().GeoToEnu(&g1, &p1);
                engine.GetWorld().GeoToEnu(&g2, &p2);
                World9.EnuVector* path = engine.GetPathPointer();
                engine.SetPathLength(6);
                path[0] = new World9.EnuVector(0, 0, 0);
                path[1] = new World9.EnuVector(0, 0, 30.0);
                path[4] = new World9.EnuVector(p1.East, p1.North, flightAlt);
                path[5] = new World9.EnuVector(p2.East, p2.North, flightAlt);

                Assert.True(engine.TryInitializeMode2StructuralSeed93(5.0 * waypointRadius, out double dist, out string err), err);

                engine.PlanApproachFrom2ToEntry(6);
                engine.RefineApproachUpToMaxPoints(35, 90.25, 125.0, 8, 4);
                bool ready = engine.RepairHardBeforeWrite93(35, 90.25, 125.0, 4);
                bool ok = engine.VerifyHardAll(out ElroTecEngine.HardEvidence93 ev);
                Assert.True(ready);
                Assert.True(ok, ev.FailReason);
                // Entry and Next stay the task points; P2 lies on the wind axis at the Mode-2 slope.
                Assert.Equal(p1.East, path[engine.PathLength - 2].East, 6);
                Assert.Equal(p2.North, path[engine.PathLength - 1].North, 6);
                Assert.InRange(-path[2].East, flightAlt / 0.08, flightAlt / 0.08 + 0.5);
                Assert.Equal(0.0, path[2].North, 3);
            }
        }
    }
}
