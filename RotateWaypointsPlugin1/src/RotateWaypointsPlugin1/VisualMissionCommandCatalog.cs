using System;
using System.Collections.Generic;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Command rules of the visual mission editor for the firmware loaded when the editor opened.
    /// Slot labels and units come from MP's mavcmd.xml through MpMissionSemanticRegistry; this
    /// class adds the Chinese names, the menu categories and the preview behaviour of each command.
    /// </summary>
    internal sealed class VisualMissionCommandCatalog
    {
        private sealed class CommandInfo
        {
            internal readonly string ChineseName;
            internal readonly string Category;
            internal readonly VisualMissionBehavior Behavior;
            internal CommandInfo(string chineseName, string category, VisualMissionBehavior behavior)
            { ChineseName = chineseName; Category = category; Behavior = behavior; }
        }

        private const string CatNav = "航点与导航";
        private const string CatLoiter = "盘旋";
        private const string CatTakeoffLand = "起飞与降落";
        private const string CatCondition = "条件与等待";
        private const string CatFlow = "任务流程";
        private const string CatPayload = "相机、云台与载荷";
        private const string CatOther = "其他";

        private static readonly Dictionary<string, CommandInfo> Commands = new Dictionary<string, CommandInfo>(StringComparer.Ordinal)
        {
            { "WAYPOINT", new CommandInfo("飞到航点", CatNav, VisualMissionBehavior.Waypoint) },
            { "SPLINE_WAYPOINT", new CommandInfo("平滑曲线航点", CatNav, VisualMissionBehavior.SplineWaypoint) },
            { "RETURN_TO_LAUNCH", new CommandInfo("返航", CatNav, VisualMissionBehavior.ReturnToLaunch) },
            { "CONTINUE_AND_CHANGE_ALT", new CommandInfo("继续前进并改变高度", CatNav, VisualMissionBehavior.ContinueChangeAlt) },
            { "ATTITUDE_TIME", new CommandInfo("保持姿态一段时间", CatNav, VisualMissionBehavior.AttitudeTime) },
            { "GUIDED_ENABLE", new CommandInfo("引导模式开关", CatNav, VisualMissionBehavior.Event) },
            { "LOITER_UNLIM", new CommandInfo("一直盘旋", CatLoiter, VisualMissionBehavior.LoiterUnlimited) },
            { "LOITER_TIME", new CommandInfo("按时间盘旋", CatLoiter, VisualMissionBehavior.LoiterTime) },
            { "LOITER_TURNS", new CommandInfo("按圈数盘旋", CatLoiter, VisualMissionBehavior.LoiterTurns) },
            { "LOITER_TO_ALT", new CommandInfo("盘旋到指定高度", CatLoiter, VisualMissionBehavior.LoiterToAlt) },
            { "TAKEOFF", new CommandInfo("起飞", CatTakeoffLand, VisualMissionBehavior.Takeoff) },
            { "VTOL_TAKEOFF", new CommandInfo("垂直起飞", CatTakeoffLand, VisualMissionBehavior.VtolTakeoff) },
            { "LAND", new CommandInfo("降落", CatTakeoffLand, VisualMissionBehavior.Land) },
            { "VTOL_LAND", new CommandInfo("垂直降落", CatTakeoffLand, VisualMissionBehavior.VtolLand) },
            { "PAYLOAD_PLACE", new CommandInfo("放置载荷", CatTakeoffLand, VisualMissionBehavior.PayloadPlace) },
            { "DO_LAND_START", new CommandInfo("降落流程开始标记", CatTakeoffLand, VisualMissionBehavior.Event) },
            { "DO_VTOL_TRANSITION", new CommandInfo("垂直/固定翼模式转换", CatTakeoffLand, VisualMissionBehavior.Event) },
            { "DELAY", new CommandInfo("延时等待", CatCondition, VisualMissionBehavior.Delay) },
            { "CONDITION_DELAY", new CommandInfo("等待一段时间", CatCondition, VisualMissionBehavior.ConditionDelay) },
            { "CONDITION_CHANGE_ALT", new CommandInfo("等待高度变化", CatCondition, VisualMissionBehavior.ConditionChangeAlt) },
            { "CONDITION_DISTANCE", new CommandInfo("等待到达距离", CatCondition, VisualMissionBehavior.Event) },
            { "CONDITION_YAW", new CommandInfo("转向指定航向", CatCondition, VisualMissionBehavior.Orientation) },
            { "ALTITUDE_WAIT", new CommandInfo("等待高度条件", CatCondition, VisualMissionBehavior.AltitudeWait) },
            { "DO_JUMP", new CommandInfo("跳转循环", CatFlow, VisualMissionBehavior.DoJump) },
            { "DO_JUMP_TAG", new CommandInfo("跳转到标签", CatFlow, VisualMissionBehavior.DoJumpTag) },
            { "JUMP_TAG", new CommandInfo("跳转标签", CatFlow, VisualMissionBehavior.Event) },
            { "DO_CHANGE_SPEED", new CommandInfo("改变速度", CatFlow, VisualMissionBehavior.SpeedChange) },
            { "DO_SET_HOME", new CommandInfo("设置 H 点", CatFlow, VisualMissionBehavior.Event) },
            { "DO_SET_REVERSE", new CommandInfo("倒车 / 反向运动", CatFlow, VisualMissionBehavior.ReverseMode) },
            { "DO_SET_RELAY", new CommandInfo("设置继电器", CatPayload, VisualMissionBehavior.Event) },
            { "DO_REPEAT_RELAY", new CommandInfo("重复开关继电器", CatPayload, VisualMissionBehavior.Event) },
            { "DO_SET_SERVO", new CommandInfo("设置舵机", CatPayload, VisualMissionBehavior.Event) },
            { "DO_REPEAT_SERVO", new CommandInfo("重复摆动舵机", CatPayload, VisualMissionBehavior.Event) },
            { "DO_SET_ROI", new CommandInfo("设置关注目标", CatPayload, VisualMissionBehavior.Roi) },
            { "ROI", new CommandInfo("关注目标", CatPayload, VisualMissionBehavior.Roi) },
            { "DO_SET_ROI_LOCATION", new CommandInfo("关注指定位置", CatPayload, VisualMissionBehavior.Roi) },
            { "DO_SET_ROI_NONE", new CommandInfo("取消关注目标", CatPayload, VisualMissionBehavior.Roi) },
            { "DO_DIGICAM_CONTROL", new CommandInfo("相机拍照控制", CatPayload, VisualMissionBehavior.Event) },
            { "DO_DIGICAM_CONFIGURE", new CommandInfo("相机参数设置", CatPayload, VisualMissionBehavior.Event) },
            { "DO_SET_CAM_TRIGG_DIST", new CommandInfo("按距离触发相机", CatPayload, VisualMissionBehavior.Event) },
            { "DO_MOUNT_CONTROL", new CommandInfo("云台角度控制", CatPayload, VisualMissionBehavior.Event) },
            { "DO_GRIPPER", new CommandInfo("抓手控制", CatPayload, VisualMissionBehavior.Event) },
            { "DO_PARACHUTE", new CommandInfo("降落伞", CatPayload, VisualMissionBehavior.Event) },
        };

        /// <summary>English label words of mavcmd.xml and their Chinese wording, longest first.</summary>
        private static readonly KeyValuePair<string, string>[] SlotWords =
        {
            new KeyValuePair<string, string>("Type (0:horiz 1:horiz 2:up 3:down)", "速度类型（0/1 水平，2 上升，3 下降）"),
            new KeyValuePair<string, string>("Transition Heading", "转换航向角"),
            new KeyValuePair<string, string>("Heading Required", "是否需要航向"),
            new KeyValuePair<string, string>("Accept Radius", "到达判定半径"),
            new KeyValuePair<string, string>("Pass Radius", "通过半径"),
            new KeyValuePair<string, string>("Approach Alt", "进近高度"),
            new KeyValuePair<string, string>("Abort Alt", "中止降落高度"),
            new KeyValuePair<string, string>("Max Descent", "最大下降高度"),
            new KeyValuePair<string, string>("Time (sec)", "时间（秒）"),
            new KeyValuePair<string, string>("Dir 1=CW", "方向（1 顺时针，-1 逆时针）"),
            new KeyValuePair<string, string>("Land Options", "降落选项"),
            new KeyValuePair<string, string>("Land Mode", "降落方式"),
            new KeyValuePair<string, string>("Focus Lock", "对焦锁定"),
            new KeyValuePair<string, string>("Zoom Pos", "变焦位置"),
            new KeyValuePair<string, string>("Zoom Step", "变焦步进"),
            new KeyValuePair<string, string>("Shot Cmd", "拍照指令"),
            new KeyValuePair<string, string>("Repeat #", "重复次数"),
            new KeyValuePair<string, string>("Cmd ID", "指令编号"),
            new KeyValuePair<string, string>("rel/abs", "相对/绝对"),
            new KeyValuePair<string, string>("On/Off", "开/关"),
            new KeyValuePair<string, string>("ROI #", "关注目标编号"),
            new KeyValuePair<string, string>("WP #", "航点序号"),
            new KeyValuePair<string, string>("Seconds", "秒数"),
            new KeyValuePair<string, string>("Second", "秒"),
            new KeyValuePair<string, string>("Minute", "分钟"),
            new KeyValuePair<string, string>("Hour", "小时"),
            new KeyValuePair<string, string>("Delay", "等待时间（秒）"),
            new KeyValuePair<string, string>("Radius", "半径"),
            new KeyValuePair<string, string>("Turns", "圈数"),
            new KeyValuePair<string, string>("Xtrack", "出圈位置"),
            new KeyValuePair<string, string>("Yaw", "航向角"),
            new KeyValuePair<string, string>("Pitch", "爬升角"),
            new KeyValuePair<string, string>("Speed", "速度"),
            new KeyValuePair<string, string>("Throttle", "油门百分比"),
            new KeyValuePair<string, string>("Current", "当前值"),
            new KeyValuePair<string, string>("Session", "会话"),
            new KeyValuePair<string, string>("Action", "动作"),
            new KeyValuePair<string, string>("State", "状态"),
            new KeyValuePair<string, string>("Mode", "模式"),
            new KeyValuePair<string, string>("Time", "时间（秒）"),
            new KeyValuePair<string, string>("Deg", "角度"),
            new KeyValuePair<string, string>("Lat", "纬度"),
            new KeyValuePair<string, string>("Long", "经度"),
            new KeyValuePair<string, string>("Alt", "高度"),
        };

        private readonly Dictionary<string, VisualMissionCommandDefinition> _definitions =
            new Dictionary<string, VisualMissionCommandDefinition>(StringComparer.Ordinal);

        internal string FirmwareName { get; private set; }
        internal string FirmwareSection { get; private set; }
        internal string FirmwareDisplayName { get; private set; }
        internal string SourceDescription { get; private set; }

        /// <summary>
        /// Reads the connected firmware once; the editor keeps these rules while it is open.
        /// </summary>
        internal static VisualMissionCommandCatalog LoadCurrent()
        {
            VisualMissionCommandCatalog catalog = new VisualMissionCommandCatalog();
            string firmware = string.Empty;
            try
            {
                if (MissionPlanner.MainV2.comPort != null && MissionPlanner.MainV2.comPort.MAV != null && MissionPlanner.MainV2.comPort.MAV.cs != null)
                    firmware = Convert.ToString(MissionPlanner.MainV2.comPort.MAV.cs.firmware) ?? string.Empty;
            }
            catch { }
            catalog.FirmwareName = firmware;
            catalog.FirmwareSection = MpMissionSemanticRegistry.CurrentFirmwareSection();
            catalog.FirmwareDisplayName = (firmware.Length > 0 ? firmware : "未连接") + "（" + catalog.FirmwareSection + "）";
            catalog.SourceDescription = "Mission Planner mavcmd.xml 的 " + catalog.FirmwareSection + " 段";
            return catalog;
        }

        /// <summary>
        /// Always returns a definition. A command mavcmd.xml does not know gets the raw MP column
        /// labels, so every slot stays editable.
        /// </summary>
        internal VisualMissionCommandDefinition GetOrRaw(string command)
        {
            string key = command ?? string.Empty;
            VisualMissionCommandDefinition def;
            if (_definitions.TryGetValue(key, out def)) return def;
            CommandInfo info;
            def = new VisualMissionCommandDefinition(key,
                Commands.TryGetValue(key, out info) ? info.Behavior : VisualMissionBehavior.Static);
            bool known = false;
            for (int i = 0; i < 7; i++)
            {
                def.SlotLabels[i] = MpMissionSemanticRegistry.GetLabel(key, i);
                if (def.SlotLabels[i].Length > 0) known = true;
            }
            if (!known && info == null)
            {
                string[] raw = { "P1", "P2", "P3", "P4", "Lat", "Long", "Alt" };
                Array.Copy(raw, def.SlotLabels, 7);
            }
            _definitions[key] = def;
            return def;
        }

        internal string GetChineseCommandName(string command)
        {
            CommandInfo info;
            if (command != null && Commands.TryGetValue(command, out info)) return info.ChineseName;
            return command ?? string.Empty;
        }

        internal string GetCommandCategory(string command)
        {
            CommandInfo info;
            if (command != null && Commands.TryGetValue(command, out info)) return info.Category;
            return CatOther;
        }

        /// <summary>
        /// The mavcmd.xml label in Chinese words; words without a translation stay as written.
        /// </summary>
        internal string GetChineseSlotLabel(string command, int slot)
        {
            VisualMissionCommandDefinition def = GetOrRaw(command);
            if (slot < 0 || slot >= def.SlotLabels.Length) return string.Empty;
            string label = def.SlotLabels[slot] ?? string.Empty;
            for (int i = 0; i < SlotWords.Length; i++)
            {
                if (string.Equals(label.Trim(), SlotWords[i].Key, StringComparison.OrdinalIgnoreCase)) return SlotWords[i].Value;
            }
            for (int i = 0; i < SlotWords.Length; i++)
            {
                if (label.IndexOf(SlotWords[i].Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return SlotWords[i].Value + "（" + label + "）";
            }
            return label;
        }
    }

    /// <summary>
    /// One command's seven slots (P1–P4, Lat/X, Lon/Y, Alt/Z). An empty label means the slot is
    /// not used by the command.
    /// </summary>
    internal sealed class VisualMissionCommandDefinition
    {
        private readonly string _command;

        internal readonly string[] SlotLabels = new string[7];
        internal readonly VisualMissionBehavior Behavior;

        internal VisualMissionCommandDefinition(string command, VisualMissionBehavior behavior)
        {
            _command = command ?? string.Empty;
            Behavior = behavior;
        }

        internal string GetDisplayUnit(int slot, string fallback)
        {
            return MpMissionSemanticRegistry.GetDisplayUnit(_command, slot, fallback);
        }

        internal int FindSlotContaining(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return -1;
            for (int i = 0; i < SlotLabels.Length; i++)
            {
                if ((SlotLabels[i] ?? string.Empty).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }

        internal bool IsAltitudeSlot(int slot)
        {
            return string.Equals(MpMissionSemanticRegistry.GetUnitType(_command, slot), "alt", StringComparison.OrdinalIgnoreCase) ||
                   (slot == 6 && string.Equals((SlotLabels[6] ?? string.Empty).Trim(), "Alt", StringComparison.OrdinalIgnoreCase));
        }

        internal bool TryDisplayToCanonical(int slot, double value, out double canonical)
        {
            return MpMissionSemanticRegistry.TryDisplayToCanonical(_command, slot, value, out canonical);
        }
    }
}
