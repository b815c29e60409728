using System;
using System.Reflection;
namespace ZentaTia.Protect
{
    /// <summary>
    /// 标注：参数进入代理时封存。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class SealInAttribute : Attribute
    {
    }

    /// <summary>
    /// 标注：返回值离开代理时封存。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class SealOutAttribute : Attribute
    {
    }

    /// <summary>
    /// 标注：参数进入代理时解封。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class UnsealInAttribute : Attribute
    {
    }

    /// <summary>
    /// 标注：返回值离开代理时解封。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class UnsealOutAttribute : Attribute
    {
    }

    /// <summary>
    /// 代理判定配置
    /// </summary>
    public static class SealProxyConfig
    {
        /// <summary>
        /// Read on every call, so a change affects all DefaultSealPolicy instances at once. Only
        /// ShouldSealIn and ShouldSealOut consult it; unseal decisions always rely on attributes
        /// alone.
        /// </summary>
        public static bool UseHeuristics = false;       // 是否启用启发式（默认关闭，只吃属性）
        public static bool AllowUnsealDetection = true; // 是否允许通过魔数尝试解封
    }

    /// <summary>
    /// 默认策略：支持属性标注 + 可选启发式
    /// 推荐使用属性标注（接口最清晰）：
    ///   - [SealIn] / [UnsealIn] ：参数进入或离开代理时做封 / 解
    ///   - [SealOut] / [UnsealOut]：返回值的封 / 解 = 自动在“返回边界”发生（代理会处理）
    /// </summary>
    public sealed class DefaultSealPolicy : ISealPolicy
    {
        /// <summary>
        /// 是否是我们支持的可保护类型：byte[] / string / Stream / ArraySegment<byte>
        /// </summary>
        public bool CanProcessType(Type t)
        {
            // byte[] and string must match exactly. Any Stream subclass (MemoryStream, FileStream)
            // is accepted. Of ArraySegment, only ArraySegment<byte> passes.
            if (t == typeof(byte[])) return true;
            if (t == typeof(string)) return true;
            if (typeof(System.IO.Stream).IsAssignableFrom(t)) return true;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ArraySegment<>) && t.GetGenericArguments()[0] == typeof(byte))
                return true;
            return false;
        }

        /// <summary>
        /// 方法名字面量上是否看起来像 Sealed/Unsealed 相关的实现，
        /// 用于防止将这些方法再次代理（防递归）。
        /// </summary>
        private static bool NameLooksSealed(MethodInfo m)
        {
            // Lower-casing makes the match case-insensitive. Contains("sealed") already covers
            // every other test, so any name holding "sealed", such as "Unsealed" or "IsSealed", is
            // skipped.
            string nm = (m.Name ?? "").ToLowerInvariant();
            return nm.Contains("sealed") || nm.StartsWith("exportsealed") || nm.StartsWith("importsealed") || nm.Contains("serializestatesealed");
        }

        public bool ShouldSkip(MethodInfo method)
        {
            if (NameLooksSealed(method)) return true;            // 启发式兜底
            return false;
        }

        /// <summary>
        /// Either attribute level returns true without CanProcessType, so a method-level [SealIn]
        /// marks every parameter whatever its type.
        /// </summary>
        public bool ShouldSealIn(MethodInfo method, ParameterInfo p)
        {
            // 1) 优先用参数级标注 [SealIn]
            if (p.GetCustomAttribute<SealInAttribute>() != null) return true;

            // 2) 其次用方法级标注 [SealIn]
            if (method.GetCustomAttribute<SealInAttribute>() != null) return true;

            // 3) 可选启发式（默认关闭）
            if (!SealProxyConfig.UseHeuristics) return false;
            string name = method.Name.ToLowerInvariant();
            // Substring match, so "OverwriteCache" or "ResendAll" also hit. The parameter type
            // must still be processable, so an int argument of Save is never sealed.
            return (name.Contains("save")
                 || name.Contains("write")
                 || name.Contains("export")
                 || name.Contains("send"))
                 && CanProcessType(p.ParameterType);
        }

        /// <summary>
        /// Attribute-only, even when UseHeuristics is on.
        /// </summary>
        public bool ShouldUnsealIn(MethodInfo method, ParameterInfo p)
        {
            // 参数级标注 [UnsealIn]
            if (p.GetCustomAttribute<UnsealInAttribute>() != null) return true;
            // 方法级标注 [UnsealIn]
            if (method.GetCustomAttribute<UnsealInAttribute>() != null) return true;

            return false;
        }

        public bool ShouldSealOut(MethodInfo method)
        {
            // 方法级标注 [SealOut]
            if (method.GetCustomAttribute<SealOutAttribute>() != null) return true;

            // 启发式（默认关闭）
            if (!SealProxyConfig.UseHeuristics) return false;
            string name = method.Name.ToLowerInvariant();
            // "get" matches property getters (get_X) and names like "Target". Unlike ShouldSealIn,
            // the return type is not checked here.
            if (name.Contains("serialize") || name.Contains("get") || name.Contains("fetch"))
                return true;

            return false;
        }

        public bool ShouldUnsealOut(MethodInfo method)
        {
            // 方法级标注 [UnsealOut]
            if (method.GetCustomAttribute<UnsealOutAttribute>() != null) return true;
            return false;
        }
    }
}
