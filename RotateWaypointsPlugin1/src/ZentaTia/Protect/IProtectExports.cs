/*
 * Byte-array exports and imports are marked with SealOut and UnsealIn attributes. A policy
 * decides, per method and parameter, which sealing steps run and which types it handles. A hook
 * gets an operation name, size, score and a buffer by reference, so it can replace the buffer.
 */
namespace ZentaTia.Protect
{
    using System;
    using System.Reflection;

	public interface IActiveCompensator {
    [SealOutAttribute]
    byte[] ExportCalibration();

    void ImportCalibration([UnsealInAttribute]byte[] sealedCalib);
    }

	public interface ISaReverseEngineeringHook
    {
        void OnIntercept(string op, int size, int dbgScore, ref byte[] buffer);
    }

    public interface ISealPolicy
    {
        bool ShouldSkip(MethodInfo method);
        bool ShouldSealIn(MethodInfo method, ParameterInfo param);
        bool ShouldUnsealIn(MethodInfo method, ParameterInfo param);
        bool ShouldSealOut(MethodInfo method);

        bool ShouldUnsealOut(MethodInfo method);

        bool CanProcessType(Type t);
    }

    public interface IWaypointGenState
    {
        [SealOutAttribute]
        byte[] SerializeState();

        /// <summary>
        /// Here UnsealIn sits on the method, while ImportCalibration places it on the parameter.
        /// </summary>
        [UnsealInAttribute]
        void LoadState(byte[] sealedState);
    }
}
