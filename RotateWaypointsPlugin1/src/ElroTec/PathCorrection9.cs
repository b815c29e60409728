using System;

namespace ElroTec
{
    /// <summary>
    /// Contains the methods to correct the 9-component Q9 PEC of a path.
    /// </summary>
    public sealed class PathCorrection9
    {
        /// <summary>
        /// Calculates the Q9 pre-filter descent of a discrete 3D ENU
        /// path using Fourier theory and field energy gradients.
        /// </summary>
        private readonly Energy9 _energy;
        /// <summary>
        /// Both pointers are stored, not copied. The environment and parameter blocks must stay
        /// valid while this object is used, and later edits to them affect every following step.
        /// </summary>
        private readonly unsafe Environment9* _env;
        private readonly unsafe Energy9.Parameters* _param;
        private readonly double _homeAlt;
        private readonly int _structureIndex;
        private readonly PathKinetic9 _kinetic;
        private readonly double _stepSize;
        private readonly double _finiteDiffEps;
        private readonly PathSpace9 _pathSpace;
        private readonly AircraftModel9 _aircraftModel;
        private readonly double _aircraftPhiMin;
        private readonly double _aircraftPhiMax;
        private readonly double _collinearOppositeEpsDeg;
        private readonly Energy9.ConstraintResidualDelegate _constraintFn;

        /// <summary>
        /// This form sets no path space, so there is no aircraft residual, and gradients call
        /// ComputeQ9 with every delegate null.
        /// </summary>
        public unsafe PathCorrection9(
            Energy9 energy,
            Environment9* env,
            Energy9.Parameters* param,
            double homeAlt,
            int structureIndex,
            double stepSize = 0.1,
            double finiteDiffEps = 0.5)
        {
            _energy = energy;
            _env = env;
            _param = param;
            _homeAlt = homeAlt;
            _structureIndex = structureIndex;
            _kinetic = new PathKinetic9();
            _stepSize = stepSize;
            _finiteDiffEps = finiteDiffEps;

            // No PathSpace9 / AircraftModel9 here unless explicitly passed.
            _pathSpace = null;
            _aircraftModel = null;
            _aircraftPhiMin = 0.0;
            _aircraftPhiMax = 0.0;
            _collinearOppositeEpsDeg = 0.0;
            _constraintFn = null;
        }

        /// <summary>
        /// Full correction step with explicit control of angle bounds and
        /// tolerances used by the AircraftModel9 constraint surface.
        /// </summary>
        /// <param name="energy">Energy model.</param>
        /// <param name="env">Pointer to environment field.</param>
        /// <param name="param">Pointer to energy parameters.</param>
        /// <param name="homeAlt">Home altitude above origin (ENU).</param>
        /// <param name="structureIndex">Index of path structure.</param>
        /// <param name="pathSpace">Path-space helper.</param>
        /// <param name="kinetic">Kinetic gradient operator.</param>
        /// <param name="stepSize">Gradient step size for updating P.</param>
        /// <param name="finiteDiffEps">Finite-difference step for P.</param>
        /// <param name="aircraftPhiMin">Minimum turn angle (rad) used as PEC surface g_{n-1}.</param>
        /// <param name="aircraftPhiMax">Maximum turn angle (rad) used as PEC surface g_{n-1}.</param>
        /// <param name="collinearOppositeEpsDeg">Angular window (deg) near 180° treated as collinear back-tracking.</param>
        public unsafe PathCorrection9(
            Energy9 energy,
            Environment9* env,
            Energy9.Parameters* param,
            double homeAlt,
            int structureIndex,
            PathSpace9 pathSpace,
            PathKinetic9 kinetic,
            double stepSize,
            double finiteDiffEps,
            double aircraftPhiMin,
            double aircraftPhiMax,
            double collinearOppositeEpsDeg)
        {
            _energy = energy;
            _env = env;
            _param = param;
            _homeAlt = homeAlt;
            _structureIndex = structureIndex;
            _kinetic = kinetic;
            _stepSize = stepSize;
            _finiteDiffEps = finiteDiffEps;
            _pathSpace = pathSpace;
            // The residual delegate exists only with a path space. With a null pathSpace this
            // behaves like the short constructor but keeps the given kinetic operator.
            _aircraftModel = (pathSpace != null) ? new AircraftModel9(pathSpace) : null;
            _aircraftPhiMin = aircraftPhiMin;
            _aircraftPhiMax = aircraftPhiMax;
            _collinearOppositeEpsDeg = collinearOppositeEpsDeg;
            _constraintFn = (_aircraftModel != null)
                ? new Energy9.ConstraintResidualDelegate(AircraftResidual)
                : null;
        }

        /// <summary>
        /// Applies a single correction step to the waypoint path using Q9 new Fourier gradient descent method.
        /// </summary>
        /// <param name="path">Pointer to path points (fixed-size ENU buffer).</param>
        /// <param name="length">Number of path points.</param>
        public unsafe void ApplyCorrection(World9.EnuVector* path, int length)
        {
            // Fewer than three points are left untouched.
            if (path == null || length <= 2)
            {
                return;
            }

            // Precompute local index helpers for endpoint/entry/next-to-last protection.
            int entryIndex = (length >= 6) ? (length - 2) : (length - 1);
            int nextIndex = (length >= 6) ? (length - 1) : (length - 1);
            bool IsFixed(int i)
            {
                // First point fixed (surface).
                if (i == 0 || i == 1)
                {
                    return true;
                }

                // Entry point fixed
                if (i == 2)
                {
                    return true;
                }

                // Protect m-2 (entry) and m-1 (next-to-last) from the correction step.
                if (i == entryIndex || i == nextIndex)
                {
                    return true;
                }

                return false;
            }

            int worstIndex = -1;
            double worstError = 0.0;

            // Local per-observable error profile, then the single worst
            // non-fixed index.
            double* localError = stackalloc double[length];
            // localError is zeroed first, so any entry the profile leaves unwritten reads as 0.
            for (int i = 0; i < length; i++)
            {
                localError[i] = 0.0;
            }

            if (_energy != null && _param != null)
            {
                _energy.ComputeLocalObservableProfile(
                    path,
                    length,
                    _homeAlt,
                    _param,
                    localError);

                // The first movable point with the largest error wins; ties keep the earlier
                // index. worstIndex stays -1 when nothing is movable or the energy model or
                // parameters are missing.
                for (int i = 0; i < length; i++)
                {
                    if (IsFixed(i))
                    {
                        continue;
                    }

                    double err = localError[i];
                    if (worstIndex < 0 || err > worstError)
                    {
                        worstError = err;
                        worstIndex = i;
                    }
                }
            }

            double[] weight = new double[length];
            for (int i = 0; i < length; i++)
            {
                weight[i] = IsFixed(i) ? 0.0 : 1.0;
            }

            // Gaussian well around the worst index:
            //   weight_i = 1 + beta * exp(-d^2 / (2 * sigma^2)).
            // Fixed points keep weight 0 so they never move.
            if (worstIndex >= 0)
            {
                // With sigma 2.2 and beta 1.6, the weight is 2.6 at the worst index, about 2.44
                // one step away, 2.06 two away and 1.12 five away.
                double sigma = 2.2;
                const double BetaBase = 1.6;
                double invTwoSigma2 = 1.0 / (2.0 * sigma * sigma);

                for (int i = 0; i < length; i++)
                {
                    if (IsFixed(i))
                    {
                        weight[i] = 0.0;
                        continue;
                    }

                    double d = i - worstIndex;
                    weight[i] = 1.0 + BetaBase * Math.Exp(-(d * d) * invTwoSigma2);
                }
            }

            // Recompute the path’s Fourier-filtered gradient profile
            // in the Up (altitude) direction, and contract it with the
            // per-point weight so that the strongest Q9 wells attract the
            // biggest corrections. Endpoints and near-end points are
            // excluded via the weight mask.
            World9.EnuVector* gK = stackalloc World9.EnuVector[length];
            // The kinetic gradient is taken once from the unmodified path and reused for East and
            // North after Up has moved.
            _kinetic.ComputeKineticGradient(path, length, gK);

            double[] gradUp = new double[length];
            ComputeEnergyGradientUp(path, length, gradUp);

            for (int i = 0; i < length; i++)
            {
                gradUp[i] = (gradUp[i] + gK[i].Up) * weight[i];
            }

            double[] gradUpFiltered = new double[length];
            // Filtering comes after weighting, so the smoothed gradient can be non-zero at fixed
            // indices. The update loops therefore skip those indices again.
            LowPassFilter(gradUp, gradUpFiltered, length);

            for (int i = 0; i < length; i++)
            {
                if (!IsFixed(i))
                {
                    path[i].Up -= _stepSize * gradUpFiltered[i];
                }
            }

            // East/North: apply the same weighted, low-pass filtered gradient
            // step along East and North. Use a smaller step than for Up.
            if (length > 3)
            {
                double[] gradEast = new double[length];
                double[] gradNorth = new double[length];

                // This is computed after the Up update, so horizontal gradients see the new
                // altitudes.
                ComputeEnergyGradientXY(path, length, gradEast, gradNorth);

for (int i = 0; i < length; i++)
                {
                    gradEast[i] = (gradEast[i] + gK[i].East) * weight[i];
                    gradNorth[i] = (gradNorth[i] + gK[i].North) * weight[i];
                }

                double[] gradEastFiltered = new double[length];
                double[] gradNorthFiltered = new double[length];

                LowPassFilter(gradEast, gradEastFiltered, length);
                LowPassFilter(gradNorth, gradNorthFiltered, length);

                double smallStep = _stepSize * 0.5;
                for (int i = 0; i < length; i++)
                {
                    if (!IsFixed(i))
                    {
                        path[i].East -= smallStep * gradEastFiltered[i];
                        path[i].North -= smallStep * gradNorthFiltered[i];
                    }
                }
            }
        }

        /// <summary>
        /// Natural PEC residual for the aircraft constraint surface.
        /// Uses AircraftModel9 to build a scalar magnitude from the turn-angle,
        /// collinear-opposite, point-on-segment, zigzag, and length penalties.
        /// </summary>
        private unsafe double AircraftResidual(
            Environment9* env,
            World9.EnuVector* path,
            int length)
        {
            // Without a usable environment buffer the residual is 0, so this term needs env even
            // though only Data[20] is read. _param must be non-null here.
            if (_aircraftModel == null || env == null || env->Data == null || env->Dimension <= 0)
            {
                return 0.0;
            }

            // Domain-gate slope factor consistent with ComputeQ9.
            double domainFactor = 0.0;
            if (env->Dimension > 20)
            {
                domainFactor = env->Data[20];
                if (domainFactor < 0.0) domainFactor = 0.0;
            }

            AircraftModel9.Parameters acParams;
            acParams.MaxSlopeTakeoff = (*_param).MaxSlope;
            acParams.MaxSlopeCruise = (*_param).MaxSlope;
            // Non-positive angle bounds fall back to the energy parameters, and a non-positive
            // collinear window falls back to 5°.
            double phiMinUsed = _aircraftPhiMin > 0.0 ? _aircraftPhiMin : (*_param).PhiMin;
            double phiMaxUsed = _aircraftPhiMax > 0.0 ? _aircraftPhiMax : (*_param).PhiMax;
            acParams.MinTurnAngleDeg = phiMinUsed * 180.0 / Math.PI;
            acParams.MaxTurnAngleDeg = phiMaxUsed * 180.0 / Math.PI;
            acParams.StrongTurnThresholdDeg = 45.0;
            acParams.MinSegmentLenFactor = 3.0;
            acParams.CollinearOppositeEpsDeg = _collinearOppositeEpsDeg > 0.0 ? _collinearOppositeEpsDeg : 5.0;
            acParams.PointOnSegmentEps = 2.0;

            // Takeoff and cruise are fixed at 1 and 2 here; the slope components are left out of
            // the sum below.
            int idxTakeoff = 1;
            int idxCruise = 2;

            AircraftModel9.Energies e =
                _aircraftModel.ComputeConstraintEnergies(
                    path,
                    length,
                    _homeAlt,
                    domainFactor,
                    &acParams,
                    idxTakeoff,
                    idxCruise);

            // ComputeQ9 squares this residual, so it adds LambdaConstraint times this sum,
            // alongside the model energies EModel already adds.
            double sumSq =
                e.TurnAngle +
                e.CollinearOpposite +
                e.PointOnSegment +
                e.ZigzagComplexity +
                e.SegmentLength;

            if (sumSq <= 0.0)
            {
                return 0.0;
            }

            return Math.Sqrt(sumSq);
        }

        /// <summary>
        /// These are central differences over ComputeQ9 with only the constraint delegate. Each
        /// movable point costs two full evaluations here and four in the XY pass. For smooth terms
        /// the error shrinks with the square of _finiteDiffEps, which is 0.5 by default.
        /// </summary>
        private unsafe void ComputeEnergyGradientUp(World9.EnuVector* path, int length, double[] gradUp)
        {
            for (int i = 0; i < length; i++)
            {
                gradUp[i] = 0.0;
            }

            int entryIndex = (length >= 6) ? (length - 2) : (length - 1);
            int nextIndex = (length >= 6) ? (length - 1) : (length - 1);
            bool IsFixed(int i)
            {
                if (i == 0 || i == 1) return true;
                if (i == 2) return true;
                if (i == entryIndex || i == nextIndex) return true;
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (IsFixed(i))
                {
                    continue;
                }

                // The point is written in place during evaluation and restored afterwards, so
                // nothing else may read this buffer until the loop ends.
                World9.EnuVector* pt = path + i;
                double baseUp = pt->Up;

                // Central finite difference of the Q9 energy in the Up direction.
                pt->Up = baseUp + _finiteDiffEps;
                double ePlus = _energy.ComputeQ9(_env, path, length, _structureIndex, _param, _homeAlt, null, null, null, _constraintFn);
                pt->Up = baseUp - _finiteDiffEps;
                double eMinus = _energy.ComputeQ9(_env, path, length, _structureIndex, _param, _homeAlt, null, null, null, _constraintFn);
                pt->Up = baseUp;

                gradUp[i] = (ePlus - eMinus) / (2.0 * _finiteDiffEps);
            }
        }

        private unsafe void ComputeEnergyGradientXY(World9.EnuVector* path, int length, double[] gradEast, double[] gradNorth)
        {
            for (int i = 0; i < length; i++)
            {
                gradEast[i] = 0.0;
                gradNorth[i] = 0.0;
            }

            int entryIndex = (length >= 6) ? (length - 2) : (length - 1);
            int nextIndex = (length >= 6) ? (length - 1) : (length - 1);
            bool IsFixed(int i)
            {
                if (i == 0 || i == 1) return true;
                if (i == 2) return true;
                if (i == entryIndex || i == nextIndex) return true;
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (IsFixed(i))
                {
                    continue;
                }

                World9.EnuVector* pt = path + i;

                // Each axis is restored before the next is perturbed, so the East and North
                // derivatives do not mix.
                double baseEast = pt->East;
                pt->East = baseEast + _finiteDiffEps;
                double ePX = _energy.ComputeQ9(_env, path, length, _structureIndex, _param, _homeAlt, null, null, null, _constraintFn);
                pt->East = baseEast - _finiteDiffEps;
                double eMX = _energy.ComputeQ9(_env, path, length, _structureIndex, _param, _homeAlt, null, null, null, _constraintFn);
                pt->East = baseEast;

                gradEast[i] = (ePX - eMX) / (2.0 * _finiteDiffEps);

                double baseNorth = pt->North;
                pt->North = baseNorth + _finiteDiffEps;
                double ePY = _energy.ComputeQ9(_env, path, length, _structureIndex, _param, _homeAlt, null, null, null, _constraintFn);
                pt->North = baseNorth - _finiteDiffEps;
                double eMY = _energy.ComputeQ9(_env, path, length, _structureIndex, _param, _homeAlt, null, null, null, _constraintFn);
                pt->North = baseNorth;

                gradNorth[i] = (ePY - eMY) / (2.0 * _finiteDiffEps);
            }
        }

        /// <summary>
        /// Applies a crude Fourier-domain low-pass filter to a 1D gradient signal.
        /// Transforms the gradient into its Fourier components, zeros out the
        /// high-frequency bins, and re-synthesizes the filtered
        /// gradient in the time/spatial domain.
        /// </summary>
        /// <param name="grad">Original gradient values along the path.</param>
        /// <param name="gradFiltered">Filtered gradient values along the path.</param>
        /// <param name="length">Number of path points.</param>
        private void LowPassFilter(double[] grad, double[] gradFiltered, int length)
        {
            // An empty signal leaves gradFiltered untouched.
            if (length <= 0)
            {
                return;
            }

            // This is a direct DFT, O(n²) per call, and ApplyCorrection calls it up to three times
            // per step.
            Complex[] fk = new Complex[length];
            double twoPi = 2.0 * Math.PI;
            double factorBase = twoPi / length;

            // Forward DFT: f_k = sum_t x_t * exp(-2*pi*i*k*t/n)
            for (int k = 0; k < length; k++)
            {
                double re = 0.0;
                double im = 0.0;

                for (int t = 0; t < length; t++)
                {
                    double angle = -factorBase * k * t;
                    double cosA = Math.Cos(angle);
                    double sinA = Math.Sin(angle);
                    re += grad[t] * cosA;
                    im += grad[t] * sinA;
                }

                fk[k] = new Complex(re, im);
            }

            // Keep the lowest-frequency bins (k < n/4 and their mirrored
            // counterparts) and zero the rest.
            int topCount = Math.Max(1, length / 4);

            // topCount is at least 1. Example with n = 8: topCount is 2, bins 2 to 5 are zeroed,
            // and 0, 1, 6 and 7 are kept. A constant gradient lives in bin 0 and passes through
            // essentially unchanged.
            for (int k = topCount; k < length - topCount; k++)
            {
                fk[k] = Complex.Zero;
            }

            // Inverse DFT using only the kept (low-frequency) components.
            for (int t = 0; t < length; t++)
            {
                double sumRe = 0.0;
                double sumIm = 0.0;

                for (int k = 0; k < length; k++)
                {
                    Complex f = fk[k];
                    // Skipping zero bins saves work and leaves the sum unchanged.
                    if (f.Real == 0.0 && f.Imag == 0.0)
                    {
                        continue;
                    }

                    double angle = factorBase * k * t;
                    double cosA = Math.Cos(angle);
                    double sinA = Math.Sin(angle);

                    // Multiply (f.Real + i*f.Imag) by (cosA + i*sinA) and accumulate.
                    sumRe += f.Real * cosA - f.Imag * sinA;
                    sumIm += f.Real * sinA + f.Imag * cosA;
                }

                // Only the real part is stored, and dividing by n completes the inverse transform.
                gradFiltered[t] = sumRe / length;
            }
        }
    } // PathCorrection9
} // ElroTec
