using System;

namespace ElroTec
{
    /// <summary>
    /// Global Q9 energy model for 3D paths in world space.
    /// </summary>
    public sealed class Energy9
    {
        private readonly PathSpace9 _pathSpace;
        private readonly AircraftModel9 _aircraftModel;

        /// <summary>
        /// pathSpace must be non-null before ComputeSlopeEnergy runs on two or more points or
        /// ComputeAngleEnergy on three or more, since both call it directly. The aircraft model is
        /// built over the same path space, so all three energies share one geometry helper.
        /// </summary>
        public Energy9(PathSpace9 pathSpace)
        {
            _pathSpace = pathSpace;
            _aircraftModel = new AircraftModel9(pathSpace);
        }

		/// <summary>
		/// Scalar field evaluation helper: returns the field value at ENU
		/// point (E, N, U) and the given time t. This is meant to decouple
		/// environment fields (density, gust, CAT, terrain, etc.) from
		/// path-geometric code.
		/// </summary>
		public delegate double ScalarFieldDelegate(double E, double N, double U, double t);

		/// <summary>
		/// Vector field evaluation helper: samples a wind-like field at ENU
		/// point (E, N, U) and time t, returning its components in BODY/ENU
		/// frame as (wE, wN, wU).
		/// </summary>
		public delegate void WindDelegate(
			double E,
			double N,
			double U,
			double t,
			out double wE,
			out double wN,
			out double wU);

        /// <summary>
        /// Total geometric arc length of the path.
        /// </summary>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <returns>Total geometric length.</returns>
        public unsafe double ComputeLength(World9.EnuVector* path, int length)
        {
            // Sums 3D segment lengths, Up included. Example: (0,0,0) to (3,4,0) to (3,4,12) gives
            // 5 + 12 = 17. Zero or one point returns 0. Otherwise path is read without a null
            // check.
            if (length <= 1)
            {
                return 0.0;
            }

            double total = 0.0;

            for (int i = 0; i < length - 1; i++)
            {
                World9.EnuVector* p0 = path + i;
                World9.EnuVector* p1 = path + i + 1;

                double dx = p1->East - p0->East;
                double dy = p1->North - p0->North;
                double dz = p1->Up - p0->Up;

                total += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            return total;
        }

                /// <summary>
        /// Total variation of discrete curvature vectors (turn energy).
        /// Uses a smoothed L2 differential operator:
        ///     T_{k+1} - T_k ≈ (p_{k+2} - 2 p_{k+1} + p_k) / L_k
        /// The energy is the sum of sqrt(|D^2 p_k|^2 + eps^2) over interior points.
        /// </summary>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <param name="eps">Small regularization to avoid nonsmoothness at zero.</param>
        /// <returns>Curvature total variation.</returns>
        public unsafe double ComputeCurvatureTVEnergy(World9.EnuVector* path, int length, double eps = 1e-3)
        {
            // Each interior point adds at least eps, so a straight, evenly spaced path never
            // scores 0: 5 points with the default 1e-3 give 0.003. The eps keeps the square root
            // smooth at zero, so finite-difference gradients do not kink on straight runs.
            if (path == null || length <= 2)
            {
                return 0.0;
            }

            double total = 0.0;
            double eps2 = eps * eps;

            for (int k = 1; k < length - 1; k++)
            {
                World9.EnuVector* pPrev = path + (k - 1);
                World9.EnuVector* p = path + k;
                World9.EnuVector* pNext = path + (k + 1);

                // This is a plain second difference, not divided by segment length. A right-angle
                // corner (0,0) to (10,0) to (10,10) gives (-10, 10), magnitude about 14.14, and
                // doubling the spacing doubles it.
                double d2E = pNext->East - 2.0 * p->East + pPrev->East;
                double d2N = pNext->North - 2.0 * p->North + pPrev->North;
                double d2U = pNext->Up - 2.0 * p->Up + pPrev->Up;

                double mag2 = d2E * d2E + d2N * d2N + d2U * d2U;

                double val = Math.Sqrt(mag2 + eps2);
                total += val;
            }

            return total;
        }

        /// <summary>
        /// Sigmoid counting primitive for knot counting.
        /// </summary>
        /// <param name="x">Input.</param>
        /// <returns>Value in [0, 1].</returns>
        private static double Sigmoid(double x)
        {
            // Beyond ±60 the logistic is within about 1e-26 of its limit, so returning the limit
            // skips Exp at a negligible cost in accuracy.
            if (x > 60.0)
            {
                return 1.0;
            }

            if (x < -60.0)
            {
                return 0.0;
            }

            return 1.0 / (1.0 + Math.Exp(-x));
        }

        /// <summary>
        /// Smooth multidimensional knot counting energy for a 3D discrete path.
        /// </summary>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <param name="tauMeters">
        /// Curvature proxy threshold in meters.
        /// </param>
        /// <param name="sharpness">
        /// Sigmoid steepness.
        /// </param>
        /// <returns>
        /// Smooth knot counting energy.
        /// </returns>
        public unsafe double ComputeKnotCountEnergy(
            World9.EnuVector* path,
            int length,
            double tauMeters,
            double sharpness)
        {
            if (path == null || length <= 2)
            {
                return 0.0;
            }

            // The negated comparison also catches NaN, so a zero, negative or NaN threshold or
            // steepness falls back to 1.0.
            if (!(tauMeters > 1e-6))
            {
                tauMeters = 1.0;
            }

            if (!(sharpness > 1e-6))
            {
                sharpness = 1.0;
            }

            double total = 0.0;

            for (int i = 1; i < length - 1; i++)
            {
                World9.EnuVector* pPrev = path + (i - 1);
                World9.EnuVector* p = path + i;
                World9.EnuVector* pNext = path + (i + 1);

                double d2E = pNext->East - 2.0 * p->East + pPrev->East;
                double d2N = pNext->North - 2.0 * p->North + pPrev->North;
                double d2U = pNext->Up - 2.0 * p->Up + pPrev->Up;

                double mag = Math.Sqrt(d2E * d2E + d2N * d2N + d2U * d2U);
                // Each interior point adds a value in (0, 1). It is exactly 0.5 when its
                // second-difference magnitude equals tauMeters and near 1 well above it, so the
                // sum is a soft count of sharp corners.
                total += Sigmoid(sharpness * (mag - tauMeters));
            }

            return total;
        }

        /// <summary>
        /// Absolute slope energy: penalizes movement relative to home altitude.
        /// </summary>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <param name="homeAlt">Home altitude above origin (from ENU).</param>
        /// <param name="maxSlope">Maximum slope as a fraction (0.1 = 10 %).</param>
        /// <returns>Total slope energy.</returns>
        public unsafe double ComputeSlopeEnergy(World9.EnuVector* path, int length, double homeAlt, double maxSlope)
        {
            // Two squared hinge sums are built: per-segment slopes from segSlope and per-point
            // ratios relative to home. Each adds (value - maxSlope)² only above maxSlope. For
            // example, 0.12 against 0.1 adds 0.0004, and 0.09 adds nothing.
            if (length <= 1)
            {
                return 0.0;
            }

            int numSegments = length - 1;

            // These buffers are sized from length on the stack and are filled by
            // ComputeSegmentsAndHomeSlope before any read.
            double* segDist = stackalloc double[numSegments];
            double* segSlope = stackalloc double[numSegments];
            double* homeDist = stackalloc double[length];
            double* homeRelH = stackalloc double[length];

            _pathSpace.ComputeSegmentsAndHomeSlope(
                path,
                length,
                homeAlt,
                segDist,
                segSlope,
                homeDist,
                homeRelH);

            double energy = 0.0;

            for (int i = 0; i < numSegments; i++)
            {
                double abs = Math.Abs(segSlope[i]);
                double excess = abs - maxSlope;

                if (excess < 0.0)
                {
                    excess = 0.0;
                }

                energy += excess * excess;
            }

            double* slopeHome = stackalloc double[length];
            _pathSpace.ComputeHomeSlopePercentMP(length, homeDist, homeRelH, slopeHome);

            double homeEnergy = 0.0;

            // Index 0 is skipped, as is any point within 1e-6 of home along the path (cumulative
            // 3D distance), which avoids dividing by near zero. Example: homeRelH 30 over
            // homeDist 100 gives a ratio of 0.3.
            for (int i = 1; i < length; i++)
            {
                double cumDist = homeDist[i];

                if (cumDist <= 1e-6)
                {
                    continue;
                }

                double slopeCalc = Math.Abs(homeRelH[i] / cumDist);
                double excess = slopeCalc - maxSlope;

                if (excess < 0.0)
                {
                    excess = 0.0;
                }

                homeEnergy += excess * excess;
            }

            return energy + homeEnergy;
        }

        /// <summary>
        /// Vertical-pair plane angle energy based on turn angles.
        /// </summary>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <param name="phiMin">Minimum preferred angle (radians).</param>
        /// <param name="phiMax">Maximum preferred angle (radians).</param>
        /// <returns>Total angle energy.</returns>
        public unsafe double ComputeAngleEnergy(World9.EnuVector* path, int length, double phiMin, double phiMax)
        {
            // At least three points are needed for one turn. n points give n - 2 turn angles, each
            // scored by AnglePenalty against [phiMin, phiMax]. ComputeTurnAngles also fills
            // segUnitDirs, but only turnAngles is read here.
            if (length < 3)
            {
                return 0.0;
            }

            int numSegments = length - 1;
            int turnCount = numSegments - 1;

            World9.EnuVector* segUnitDirs = stackalloc World9.EnuVector[numSegments];
            double* turnAngles = stackalloc double[turnCount];

            _pathSpace.ComputeTurnAngles(path, length, segUnitDirs, turnAngles);

            double energy = 0.0;

            for (int k = 0; k < turnCount; k++)
            {
                double phi = turnAngles[k];
                energy += PathSpace9.AnglePenalty(phi, phiMin, phiMax);
            }

            return energy;
        }

        /// <summary>
        /// Potential delegate: env(x) is the scalar field E_Q9(p).
        /// Returns total potential energy along the path.
        /// </summary>
        /// <param name="env">Pointer to environment field.</param>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <returns>Total potential energy.</returns>
        public unsafe delegate double PotentialDelegate(Environment9* env, World9.EnuVector* path, int length);

        /// <summary>
        /// Discrete geometry delegate: consumes pointer to path and length, returns energy contribution.
        /// </summary>
        /// <param name="env">Pointer to environment field.</param>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <returns>Discrete energy contribution.</returns>
        public unsafe delegate double DiscreteDelegate(Environment9* env, World9.EnuVector* path, int length);

        /// <summary>
        /// Structure-parity delegate: takes environment, path, path length and structure index, returns energy contribution.
        /// </summary>
        /// <param name="env">Pointer to environment field.</param>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <param name="structureIndex">Index of path structure.</param>
        /// <returns>Structure-parity energy contribution.</returns>
        public unsafe delegate double ParityDelegate(Environment9* env, World9.EnuVector* path, int length, int structureIndex);

        /// <summary>
        /// Point constraint residual delegate: returns a non-negative scalar
        /// that measures how strongly a constraint is violated at a path state.
        /// </summary>
        public unsafe delegate double ConstraintResidualDelegate(
            Environment9* env,
            World9.EnuVector* path,
            int length);

        /// <summary>
        /// Energy weighting and physical limit parameters.
        /// </summary>
        public struct Parameters
        {
            #region Properties
            public double MaxSlope;
            /// <summary>
            /// PhiMin and PhiMax are radians. ComputeQ9 converts them to degrees for the aircraft
            /// model.
            /// </summary>
            public double PhiMin;
            public double PhiMax;
            /// <summary>
            /// In ComputeQ9 some lambdas weight more than their named term. LambdaAngle also scales
            /// Eshape, and LambdaDisc scales Est. LambdaConstraint scales Ecc², EModel, Eturn,
            /// Eknots and Efold, so zeroing it silences all of them.
            /// </summary>
            public double LambdaSlope;
            public double LambdaAngle;
            public double LambdaLength;
            public double LambdaPot;
            public double LambdaDisc;
            public double LambdaParity;
            public double LambdaConstraint;
            #endregion
        }

        /// <summary>
        /// Computes the 9-component field energy for a 3D ENU path using delegate-based PEC terms.
        /// </summary>
        /// <param name="env">Pointer to environment field.</param>
        /// <param name="path">Pointer to path points.</param>
        /// <param name="length">Number of path points.</param>
        /// <param name="structureIndex">Index of path structure.</param>
        /// <param name="param">Pointer to energy parameters.</param>
        /// <param name="homeAlt">Home altitude above origin.</param>
        /// <param name="potFn">Potential energy delegate.</param>
        /// <param name="discFn">Discrete geometry delegate.</param>
        /// <param name="parityFn">Structure parity delegate.</param>
        /// <param name="constraintFn">Constraint residual delegate.</param>
        /// <returns>Total Q9 energy.</returns>
        public unsafe double ComputeQ9(
            Environment9* env,
            World9.EnuVector* path,
            int length,
            int structureIndex,
            Parameters* param,
            double homeAlt,
            PotentialDelegate potFn,
            DiscreteDelegate discFn,
            ParityDelegate parityFn,
            ConstraintResidualDelegate constraintFn)
        {
            // A null path or parameter block, or a non-positive length, gives 0. env may be null:
            // every env-gated term then stays 0, and the delegates still receive the null pointer.
            if (length <= 0 || path == null || param == null)
            {
                return 0.0;
            }

            double sumLength = ComputeLength(path, length);
            double Eslope = ComputeSlopeEnergy(path, length, homeAlt, (*param).MaxSlope);
            double Eangle = ComputeAngleEnergy(path, length, (*param).PhiMin, (*param).PhiMax);

            double Ep = 0.0, Ed = 0.0, Epar = 0.0, Ecc = 0.0;
            // A null delegate contributes 0. PathCorrection9 passes null for the first three, so
            // its gradients never include those terms.
            if (potFn != null) Ep = potFn(env, path, length);
            if (discFn != null) Ed = discFn(env, path, length);
            if (parityFn != null) Epar = parityFn(env, path, length, structureIndex);
            // Ecc is squared in the total, so a residual r adds LambdaConstraint * r².
            if (constraintFn != null) Ecc = constraintFn(env, path, length);

            // --- New geometric priors on the path shape itself (Q9 pre-filter) ---
            // These are kept separate from the point-constraint escalation terms below.
            double Eshape = 0.0;
            if (length >= 3)
            {
                // Analyze receives a stack copy rather than the caller's buffer, so any write it
                // makes cannot change the path being scored.
                World9.EnuVector* pathCopy = stackalloc World9.EnuVector[length];
                for (int i = 0; i < length; i++)
                {
                    pathCopy[i] = path[i];
                }

                ShapeRecognizer9 shapeAnalyzer = new ShapeRecognizer9();
                ShapeResult9 shape = shapeAnalyzer.Analyze(pathCopy, length);

                // Normalize curvature scales to [0, 1] using pi as a natural unit.
                double curvMeanNorm = shape.MeanCurvature / Math.PI;
                // Example: a mean curvature of π/2 normalizes to 0.5 and adds 0.25 to Eshape.
                // Anything at or above π saturates at 1.
                if (curvMeanNorm < 0.0) curvMeanNorm = 0.0;
                if (curvMeanNorm > 1.0) curvMeanNorm = 1.0;

                double curvMaxNorm = shape.MaxCurvature / Math.PI;
                if (curvMaxNorm < 0.0) curvMaxNorm = 0.0;
                if (curvMaxNorm > 1.0) curvMaxNorm = 1.0;

                double strongTurnRatio = 0.0;
                if (length > 2)
                {
                    // This is strong turns per interior point: 2 strong turns on a 6-point path
                    // give 2/4 = 0.5, adding 0.25.
                    strongTurnRatio = (double)shape.StrongTurnCount / (length - 2);
                }
                if (strongTurnRatio < 0.0) strongTurnRatio = 0.0;
                if (strongTurnRatio > 1.0) strongTurnRatio = 1.0;

                double clusterPenalty = 0.0;
                // The penalty grows with each direction cluster past the first: 2 give 1/9, 3 give
                // 4/9, and 4 or more cap at 1. With all four parts saturated, Eshape reaches 3.5.
                if (shape.DirectionClusterCount > 1)
                {
                    double extraClusters = shape.DirectionClusterCount - 1.0;
                    clusterPenalty = (extraClusters * extraClusters) / 9.0;
                    if (clusterPenalty > 1.0) clusterPenalty = 1.0;
                }

                // Combine into a single shape prior (weighted quadratics / linear).
                Eshape =
                    1.0 * curvMeanNorm * curvMeanNorm +
                    0.5 * curvMaxNorm * curvMaxNorm +
                    1.0 * strongTurnRatio * strongTurnRatio +
                    clusterPenalty;
            }

            // --- New modular aircraft model energies (takeoff/cruise slopes,
            //                                             turn angle, segment length,
            //                                             collinear opposite, point-on-segment,
            //                                             zigzag complexity, and strong turns). ---
            double EModel = 0.0;
            {
                AircraftModel9.Parameters acParams;
                // Takeoff and cruise share the single MaxSlope. The radian turn bounds become
                // degrees, so a PhiMin of π/6 becomes 30.
                acParams.MaxSlopeTakeoff = (*param).MaxSlope;
                acParams.MaxSlopeCruise = (*param).MaxSlope;
                acParams.MinTurnAngleDeg = (*param).PhiMin * 180.0 / Math.PI;
                acParams.MaxTurnAngleDeg = (*param).PhiMax * 180.0 / Math.PI;
                // These four tolerances are repeated in PathCorrection9.AircraftResidual. Keep
                // both in step so the model energy and the residual score turns alike.
                acParams.StrongTurnThresholdDeg = 45.0;
                acParams.MinSegmentLenFactor = 3.0;
                acParams.CollinearOppositeEpsDeg = 5.0;
                acParams.PointOnSegmentEps = 2.0;

                // Optional domain-gate slope factor: env->Data[20] can be a
                // scalar in [0, 1] controlling how strongly the slope prior
                // is applied (1.0 = full, 0.0 = disabled).
                double domainFactor = 0.0;
                // domainFactor stays 0 when Data[20] is absent. Only negative values are raised to
                // 0; values above 1 pass through unchanged.
                if (env != null && env->Data != null && env->Dimension > 20)
                {
                    domainFactor = env->Data[20];
                    if (domainFactor < 0.0) domainFactor = 0.0;
                }

                // Phase indices for takeoff and cruise.
                int idxTakeoff = (length > 2) ? 1 : 0;
                int idxCruise = (length > 2) ? 2 : 1;

                // With three or more points, takeoff is index 1 and cruise is index 2; shorter
                // paths use 0 and 1.
                AircraftModel9.Energies acEnergyComponents =
                    _aircraftModel.ComputeConstraintEnergies(
                        path,
                        length,
                        homeAlt,
                        domainFactor,
                        &acParams,
                        idxTakeoff,
                        idxCruise);

                EModel =
                    acEnergyComponents.TakeoffSlope +
                    acEnergyComponents.CruiseSlope +
                    acEnergyComponents.TurnAngle +
                    acEnergyComponents.SegmentLength +
                    acEnergyComponents.CollinearOpposite +
                    acEnergyComponents.PointOnSegment +
                    acEnergyComponents.ZigzagComplexity;

                // --- Energy 9a: curvature total variation on B_k. ---
                double Eturn = ComputeCurvatureTVEnergy(path, length, 1e-3);

                // --- Energy 9b: smooth knot counting on B_k. ---
                // We use the mean horizontal segment length as the
                // curvature proxy scale.
                double Eknots = 0.0;
                // tau scales with the mean horizontal segment length, and the sharpness puts a
                // perfectly straight point at sigmoid(-10), about 4.5e-5, at any scale. Example: a
                // mean of 50 gives tau 5.5 and sharpness about 1.82. A corner with second
                // difference 10 then counts about 1.
                if (length >= 3)
                {
                    int numSeg = length - 1;
                    double totalLengthK = 0.0;

                    for (int k = 0; k < numSeg; k++)
                    {
                        World9.EnuVector* p0k = path + k;
                        World9.EnuVector* p1k = path + k + 1;
                        double dEk = p1k->East - p0k->East;
                        double dNk = p1k->North - p0k->North;
                        totalLengthK += Math.Sqrt(dEk * dEk + dNk * dNk);
                    }

                    // If every point shares one horizontal position, the mean falls back to 1,
                    // giving tau 0.6.
                    double meanLenK = totalLengthK / Math.Max(1, numSeg);
                    if (!(meanLenK > 1e-6))
                    {
                        meanLenK = 1.0;
                    }

                    double tauK = 0.1 * meanLenK + 0.5;
                    double sharpnessK = 10.0 / (tauK + 1e-6);

                    Eknots = ComputeKnotCountEnergy(path, length, tauK, sharpnessK);
                }

				// --- Energy 9 foliation spacetime term (causal folded cone). ---
				// Controlled by env->Data[12] (enable flag) and env->Data[13] (vRef reference speed).
				// Optional: env->Data[15] (lambdaUniform weight), env->Data[16] (lambdaAccel weight).
				double Est = 0.0;
				// Data[13] here is the same slot ComputeQ93 reads as flight speed. Setting the
				// flag changes how both interpret it.
				if (env != null && env->Data != null && env->Dimension > 16 &&
					env->Data[12] > 0.5)
				{
					double vRefK = env->Data[13];
					double lambdaUniformK = env->Data[15];
					double lambdaAccelK = env->Data[16];

					// A non-positive or NaN lambdaUniform becomes 0.25. A negative or NaN lambdaAccel
					// becomes 0. Data[13] is passed on unchecked.
					if (!(lambdaUniformK > 0.0)) lambdaUniformK = 0.25;
					if (!(lambdaAccelK >= 0.0)) lambdaAccelK = 0.0;

					Est = Spacetime9.ComputeSpacetimeEnergy(
						path,
						length,
						vRefK,
						lambdaUniformK,
						lambdaAccelK);
				}

				// --- Energy 9c: Folded structure projection term with structureIndex ---
				// Controlled by env->Data[17] (enable flag) and env->Data[18] (baseline), env->Data[19] (slope).
				double Efold = 0.0;
				if (env != null && env->Data != null && env->Dimension > 19 &&
					env->Data[17] > 0.5)
				{
					double baseline = env->Data[18];
					double slope = env->Data[19];
					if (!(baseline > 0.0)) baseline = 8.0;
					if (!(slope > 0.0)) slope = 2.0;

					// Example with the defaults 8 and 2: structureIndex 3 targets 14 points. A
					// 10-point path leaves -4 and adds 16, which becomes 8 * LambdaConstraint in
					// the total.
					double structureTarget = baseline + slope * structureIndex;
					double structureResidualFold = (length - structureTarget);
					Efold = structureResidualFold * structureResidualFold;
				}

				// Composite base energy without any systemic Q9 closure term.
				// Base energy: prior-weighted combination of classic geometry
				// (length, slope, angle, potential, discrete, parity) and the
				// new priors (Eshape + EModel + Eturn + Eknots + Est + Efold).
				return
					(*param).LambdaLength * sumLength +
					(*param).LambdaSlope * Eslope +
					(*param).LambdaAngle * Eangle +
					(*param).LambdaPot * Ep +
					(*param).LambdaDisc * Ed +
					(*param).LambdaParity * Epar +
					(*param).LambdaConstraint * (Ecc * Ecc) +
					(*param).LambdaAngle * Eshape +
					(*param).LambdaConstraint * EModel +
					0.1 * (*param).LambdaConstraint * Eturn +
					0.25 * (*param).LambdaConstraint * Eknots +
					1.0 * (*param).LambdaDisc * Est +
					0.5 * (*param).LambdaConstraint * Efold;
			}
		}

		/// <summary>
		/// Extended Q9 evaluator with gust and density penalties along an
		/// estimated time sample sidecar `t_k`, terrain clearance, and an
		/// upwind benefit term. This method preserves the semantics of
		/// `ComputeQ9` and then applies these priors on top;
		/// timing is estimated from segment lengths and a characteristic
		/// speed in the environment when present, with a fallback to an
		/// index-based estimate on [t0, t0 + dt].
		/// </summary>
		public unsafe double ComputeQ93(
			Environment9* env,
			World9.EnuVector* path,
			int length,
			int structureIndex,
			Parameters* param,
			double homeAlt,
			PotentialDelegate potFn,
			DiscreteDelegate discFn,
			ParityDelegate parityFn,
			ConstraintResidualDelegate constraintFn,
			Func<double, double, double, double, double[]> windField93 = null,
			Func<double, double, double, double, double> densityField93 = null,
			Func<double, double, double, double, double> gustField93 = null,
			Func<double, double, double> terrainField93 = null,
			double t0 = 0.0,
			double dt = 1.0)
		{
			// Base Q9 energy (geometric + point + model priors).
			double q9 = ComputeQ9(env, path, length, structureIndex, param, homeAlt, potFn, discFn, parityFn, constraintFn);

			// ComputeQ9 runs before this check, so a null or one-point path still returns its base
			// energy (0 for null) with no environment terms.
			if (path == null || length <= 1)
			{
				return q9;
			}

			// Waypoint-layer priors: gust, density, terrain, upwind.
			double gustCost = 0.0;
			double densityCost = 0.0;
			double terrainPenalty = 0.0;
			double upwindBenefit = 0.0;

			// Optional environment characteristic speed in Data[13].
			bool hasFlightSpeed = false;
			double vEnv = 1.0;
			// Data[13] counts as a speed only when it is finite and above 1e-6. Otherwise timing
			// falls back to index spacing over [t0, t0 + dt].
			if (env != null && env->Data != null && env->Dimension > 13)
			{
				double raw = env->Data[13];
				if (raw > 1e-6 && !double.IsNaN(raw) && !double.IsInfinity(raw))
				{
					hasFlightSpeed = true;
					vEnv = raw;
				}
			}

			// Sidecar time samples estimated along Q9 waypoints.
			double* tsamp = stackalloc double[length];

			if (hasFlightSpeed)
			{
				// Chronological by distance: t in [t0, t0 + L/v].
				tsamp[0] = t0;
				// Time advances by horizontal distance over vEnv, so climbs take no time. Example:
				// vEnv 20 and a 100 horizontal segment add 5. Non-finite steps add 0, keeping
				// tsamp non-decreasing.
				for (int i = 0; i < length - 1; i++)
				{
					double dx = path[i + 1].East - path[i].East;
					double dy = path[i + 1].North - path[i].North;
					double segTime = Math.Sqrt(dx * dx + dy * dy) / vEnv;
					if (segTime < 0.0 || double.IsNaN(segTime) || double.IsInfinity(segTime))
					{
						segTime = 0.0;
					}
					tsamp[i + 1] = tsamp[i] + segTime;
					if (tsamp[i + 1] < tsamp[i])
					{
						tsamp[i + 1] = tsamp[i];
					}
				}
			}
			else
			{
				// Fallback: equal (x, k) sampling on [t0, t0 + dt].
				double inv = 1.0 / Math.Max(1, length - 1);
				// Example: 5 points with t0 = 0 and dt = 1 give 0, 0.25, 0.5, 0.75, 1.
				for (int i = 0; i < length; i++)
				{
					double frac = i * inv;
					tsamp[i] = t0 + dt * frac;
				}
			}

			// Per-point gust / density / terrain-clearance penalties.
			for (int i = 0; i < length; i++)
			{
				double tc = tsamp[i];
				double ex = path[i].East;
				double ny = path[i].North;
				double up = path[i].Up;

				// Gust cost: quadratic in gust magnitude.
				if (gustField93 != null)
				{
					// Non-finite samples are skipped instead of entering the sum; density and
					// terrain follow the same rule.
					double g = gustField93(ex, ny, up, tc);
					if (!double.IsNaN(g) && !double.IsInfinity(g))
					{
						gustCost += g * g;
					}
				}

				// Density penalty: penalize points along paths in regions
				// with density deviating from ISA sea-level.
				if (densityField93 != null)
				{
					double rho = densityField93(ex, ny, up, tc);
					if (!double.IsNaN(rho) && !double.IsInfinity(rho))
					{
						// Only positive densities count. 1.225 is the ISA sea-level density in
						// kg/m³, so a sample of 1.0 adds 0.225², about 0.0506, before the 0.02
						// weight.
						if (rho > 0.0)
						{
							double delta = 1.225 - rho;
							densityCost += delta * delta;
						}
					}
				}

				// Terrain clearance: keep waypoints at least clearance m above terrain.
				if (terrainField93 != null)
				{
					double terr = terrainField93(ex, ny);
					if (!double.IsNaN(terr) && !double.IsInfinity(terr))
					{
						// Terrain is sampled by horizontal position only, with no time. A point 10
						// above terrain falls 5 short of the 15 clearance and adds 25, or 50 after
						// the weight of 2.
						double cand = up - terr;
						double cl = 15.0; // clearance
						double diff = cl - cand;
						if (diff > 0.0)
						{
							terrainPenalty += diff * diff;
						}
					}
				}
			}

			// Upwind benefit along each segment, using wind direction from
			// the wind field (if provided).
			if (windField93 != null)
			{
				for (int i = 0; i < length - 1; i++)
				{
					// Wind is sampled at the segment's start position but at its mid-segment time.
					// Only w[0] and w[1] are used, though at least three components must be
					// returned.
					double tMid = 0.5 * (tsamp[i] + tsamp[i + 1]);
					double ex0 = path[i].East;
					double ny0 = path[i].North;
					double up0 = path[i].Up;
					double ex1 = path[i + 1].East;
					double ny1 = path[i + 1].North;

					double dx = ex1 - ex0;
					double dy = ny1 - ny0;
					double norm = Math.Sqrt(dx * dx + dy * dy);
					if (norm < 1e-9)
					{
						continue;
					}

					double ux = dx / norm;
					double uy = dy / norm;

					double[] w = windField93(ex0, ny0, up0, tMid);
					if (w != null && w.Length >= 3)
					{
						// dot is the headwind along the horizontal travel direction. Travelling
						// east into wind (-5, 0, 0) gives 5 and a benefit of 25, lowering the
						// total by 2 after the 0.08 weight. Tailwinds add nothing.
						double dot = -(w[0] * ux + w[1] * uy);
						if (dot > 0.0)
						{
							upwindBenefit += dot * dot;
						}
					}
				}
			}

			// Incremental Q9 total.
			double qGust = 0.25;    // gust weight
			// These four weights are duplicated in ComputeQ93Breakdown. Change both together so
			// TotalQ93 keeps matching ComputeQ93.
			double qDens = 0.02;    // density weight
			double qTerr = 2.0;     // terrain clearance weight
			double qUpwind = 0.08;  // upwind reference weight

			// The upwind term is subtracted, so the result can fall below the base Q9 energy or go
			// negative.
			return q9
				+ (qGust * gustCost
				+ qDens * densityCost
				+ qTerr * terrainPenalty
				- qUpwind * upwindBenefit);
		}

		/// <summary>
		/// Breakdown of Q9_3 single-path costs (gust, density, terrain
		/// clearance, upwind).
		/// </summary>
		public struct Q93Breakdown
		{
			public double BaseQ9;            // Base Q9 energy.
			public double GustCost;          // Sum of squared gust values.
			public double DensityCost;       // Sum of squared density deviations from ISA sea-level.
			public double TerrainClearanceCost; // Sum of squared clearance shortfalls.
			public double UpwindBenefit;     // Sum of squared headwind components.
			public double TotalQ93;          // Full Q9-3 incremental total.

			/// <summary>
			/// TotalQ93 is refreshed only here, so set the components first and then call this.
			/// </summary>
			public void ComputeTotal(
				double wGust,
				double wDens,
				double wTerr,
				double wUpwind)
			{
				TotalQ93 = BaseQ9
							+ wGust * GustCost
							+ wDens * DensityCost
							+ wTerr * TerrainClearanceCost
							- wUpwind * UpwindBenefit;
			}
		}

		/// <summary>
		/// Compute a Q9-3 breakdown along a path, mirroring ComputeQ93 but
		/// returning component values instead of the final total. The base
		/// Q9 term is computed via ComputeQ9 (both structure + point energies).
		/// </summary>
		public unsafe Q93Breakdown ComputeQ93Breakdown(
			Environment9* env,
			World9.EnuVector* path,
			int length,
			int structureIndex,
			Parameters* param,
			double homeAlt,
			PotentialDelegate potFn,
			DiscreteDelegate discFn,
			ParityDelegate parityFn,
			ConstraintResidualDelegate constraintFn,
			Func<double, double, double, double, double[]> windField93 = null,
			Func<double, double, double, double, double> densityField93 = null,
			Func<double, double, double, double, double> gustField93 = null,
			Func<double, double, double> terrainField93 = null,
			double t0 = 0.0,
			double dt = 1.0)
		{
			// All fields start at zero, so any term whose field delegate is null stays 0 in the
			// breakdown.
			var breakdown = new Q93Breakdown();

			// Base Q9 energy (geometric + point + model priors).
			breakdown.BaseQ9 = ComputeQ9(env, path, length, structureIndex, param, homeAlt, potFn, discFn, parityFn, constraintFn);

			// Short or null paths report only the base energy. Everything below mirrors ComputeQ93
			// and must change with it.
			if (path == null || length <= 1)
			{
				breakdown.TotalQ93 = breakdown.BaseQ9;
				return breakdown;
			}

			// Optional flight-speed prior via env.Data[13].
			bool hasFlightSpeed = false;
			double vEnv = 1.0;
			if (env != null && env->Data != null && env->Dimension > 13)
			{
				double raw = env->Data[13];
				if (raw > 1e-6 && !double.IsNaN(raw) && !double.IsInfinity(raw))
				{
					hasFlightSpeed = true;
					vEnv = raw;
				}
			}

			// Sidecar time samples estimated along Q9 waypoints.
			double* tsamp = stackalloc double[length];

			if (hasFlightSpeed)
			{
				// Chronological by distance: t in [t0, t0 + L/v].
				tsamp[0] = t0;
				for (int i = 0; i < length - 1; i++)
				{
					double dx = path[i + 1].East - path[i].East;
					double dy = path[i + 1].North - path[i].North;
					double segTime = Math.Sqrt(dx * dx + dy * dy) / vEnv;
					if (segTime < 0.0 || double.IsNaN(segTime) || double.IsInfinity(segTime))
					{
						segTime = 0.0;
					}
					tsamp[i + 1] = tsamp[i] + segTime;
					if (tsamp[i + 1] < tsamp[i])
					{
						tsamp[i + 1] = tsamp[i];
					}
				}
			}
			else
			{
				// Fallback: equal (x, k) sampling on [t0, t0 + dt].
				double inv = 1.0 / Math.Max(1, length - 1);
				for (int i = 0; i < length; i++)
				{
					double frac = i * inv;
					tsamp[i] = t0 + dt * frac;
				}
			}

			// Per-point gust / density / terrain-clearance penalties.
			for (int i = 0; i < length; i++)
			{
				double tc = tsamp[i];
				double ex = path[i].East;
				double ny = path[i].North;
				double up = path[i].Up;

				// Gust cost: quadratic in gust magnitude.
				if (gustField93 != null)
				{
					double g = gustField93(ex, ny, up, tc);
					if (!double.IsNaN(g) && !double.IsInfinity(g))
					{
						breakdown.GustCost += g * g;
					}
				}

				// Density penalty: penalize points along paths in regions
				// with density deviating from ISA sea-level.
				if (densityField93 != null)
				{
					double rho = densityField93(ex, ny, up, tc);
					// This is the same test as ComputeQ93's nested checks, folded into one
					// condition.
					if (!double.IsNaN(rho) && !double.IsInfinity(rho) && rho > 0.0)
					{
						double delta = 1.225 - rho;
						breakdown.DensityCost += delta * delta;
					}
				}

				// Terrain clearance: keep waypoints at least clearance m above terrain.
				if (terrainField93 != null)
				{
					double terr = terrainField93(ex, ny);
					if (!double.IsNaN(terr) && !double.IsInfinity(terr))
					{
						double cand = up - terr;
						double cl = 15.0; // clearance
						double diff = cl - cand;
						if (diff > 0.0)
						{
							breakdown.TerrainClearanceCost += diff * diff;
						}
					}
				}
			}

			// Upwind benefit along each segment, using wind direction from
			// the wind field (if provided).
			if (windField93 != null)
			{
				for (int i = 0; i < length - 1; i++)
				{
					double tMid = 0.5 * (tsamp[i] + tsamp[i + 1]);
					double ex0 = path[i].East;
					double ny0 = path[i].North;
					double up0 = path[i].Up;
					double ex1 = path[i + 1].East;
					double ny1 = path[i + 1].North;

					double dx = ex1 - ex0;
					double dy = ny1 - ny0;
					double norm = Math.Sqrt(dx * dx + dy * dy);
					if (norm < 1e-9)
					{
						continue;
					}

					double ux = dx / norm;
					double uy = dy / norm;

					double[] w = windField93(ex0, ny0, up0, tMid);
					if (w != null && w.Length >= 3)
					{
						double dot = -(w[0] * ux + w[1] * uy);
						if (dot > 0.0)
						{
							breakdown.UpwindBenefit += dot * dot;
						}
					}
				}
			}

			// Incremental Q9 total.
			double qGust = 0.25;    // gust weight
			double qDens = 0.02;    // density weight
			double qTerr = 2.0;     // terrain clearance weight
			double qUpwind = 0.08;  // upwind reference weight

			breakdown.ComputeTotal(qGust, qDens, qTerr, qUpwind);
			return breakdown;
		}

		// Logistic sigmoid clamped to 0 and 1 outside [-60, 60].
		internal static double ClampedSigmoid(double x)
		{
			// Same clamp as Sigmoid, reachable from other classes in the assembly.
			if (x > 60.0) return 1.0;
			if (x < -60.0) return 0.0;
			return 1.0 / (1.0 + Math.Exp(-x));
		}


        /// <summary>
        /// Local badness per path point (0 or more): the squared slope excess over MaxSlope of
        /// each segment, added to both its end points, plus the turn-angle penalty against
        /// [PhiMin, PhiMax] at each interior point. Only min(length, outCapacity) entries of
        /// outPerPoint are written.
        /// </summary>
        public unsafe void ComputeLocalObservableProfile(World9.EnuVector* path, int length, double homeAlt, Parameters* param, double* outPerPoint, int outCapacity = int.MaxValue)
        {
            int n = Math.Min(length, outCapacity);
            if (outPerPoint == null || n <= 0) return;
            for (int i = 0; i < n; i++) outPerPoint[i] = 0.0;
            if (path == null || param == null || length < 2) return;

            double* segDist = stackalloc double[length - 1];
            double* segSlope = stackalloc double[length - 1];
            double* homeDist = stackalloc double[length];
            double* homeRelH = stackalloc double[length];
            _pathSpace.ComputeSegmentsAndHomeSlope(path, length, homeAlt, segDist, segSlope, homeDist, homeRelH);
            for (int i = 0; i < length - 1; i++)
            {
                double excess = Math.Abs(segSlope[i]) - param->MaxSlope;
                if (excess <= 0.0) continue;
                if (i < n) outPerPoint[i] += excess * excess;
                if (i + 1 < n) outPerPoint[i + 1] += excess * excess;
            }

            if (length < 3) return;
            World9.EnuVector* segUnit = stackalloc World9.EnuVector[length - 1];
            double* turn = stackalloc double[length - 2];
            _pathSpace.ComputeTurnAngles(path, length, segUnit, turn);
            // turn[k] is the angle at point k + 1.
            for (int k = 0; k < length - 2 && k + 1 < n; k++)
                outPerPoint[k + 1] += PathSpace9.AnglePenalty(turn[k], param->PhiMin, param->PhiMax);
        }
    } // Energy9
} // ElroTec
