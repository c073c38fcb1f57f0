using System;
using System.Runtime.InteropServices;


namespace Communicate
{
#region 协议实体定义

    #region 基本数据标志类型

    /// <summary>
    /// 其他协议类型
    /// </summary>
    public enum MVS_LEDProtocol_ActionType
    {
        /// <summary>
        /// 保留
        /// </summary>
        MVS_LEDProtocol_ActionType_Empty = 0,

        /// <summary>
        /// 校时
        /// </summary>
        MVS_LEDProtocol_ActionType_CheckTime,

        /// <summary>
        /// 点亮状态
        /// </summary>
        MVS_LEDProtocol_ActionType_Display_Light,

        /// <summary>
        /// 配置信息
        /// </summary>
        MVS_LEDProtocol_ActionType_Config,

        /// <summary>
        /// 制作文字节目
        /// </summary>
        MVS_LEDProtocol_ActionType_Program_Make_Text = 0x1001,

        /// <summary>
        /// 制作计时节目
        /// </summary>
        MVS_LEDProtocol_ActionType_Program_Make_Time,

        /// <summary>
        /// 删除节目
        /// </summary>
        MVS_LEDProtocol_ActionType_Program_Delete,

        /// <summary>
        /// 开关节目
        /// </summary>
        MVS_LEDProtocol_ActionType_Program_Mask,

        /// <summary>
        /// 恢复状态
        /// </summary>
        MVS_LEDProtocol_ActionType_Program_Restore
    };

    /// <summary>
    /// 错误码定义
    /// </summary>
    public enum MVS_LEDProtocol_ErrorCode
    {
        /// <summary>
        /// 通用无错误
        /// </summary>
        MVS_LEDProtocol_ErrorCode_Succeed = 0,

        /// <summary>
        /// 非初始化
        /// </summary>
        MVS_LEDProtocol_ErrorCode_Uninitialize = 0xF301,

        /// <summary>
        /// 无效参数
        /// </summary>
        MVS_LEDProtocol_ErrorCode_InvalidParameter,

        /// <summary>
        /// 不支持
        /// </summary>
        MVS_LEDProtocol_ErrorCode_Unsupport = 0xF3FE,

        /// <summary>
        /// 未知错误
        /// </summary>
        MVS_LEDProtocol_ErrorCode_Unknow
    }

    /// <summary>
    /// 协议类型
    /// </summary>
    public enum MVS_LEDProtocol_ProtocolType
    {
        /// <summary>
        /// 设为空，用于没有初始化的默认值
        /// </summary>
        MVS_LEDProtocol_ProtocolType_Empty = 0,

        /// <summary>
        /// HL201协议
        /// </summary>
        MVS_LEDProtocol_ProtocolType_KDR_HL201 = 1,
    }

    #endregion
#endregion

#region 定制结构类型
    /// <summary>
    /// 节目总体
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct s_MVS_LEDProtocol_Data
    {
        /// <summary>
        /// 结构体总长度
        /// </summary>
        public int nSize;

        /// <summary>
        /// 控制卡物理地址
        /// </summary>
        public int nAddress;

        /// <summary>
        /// 该参数等于索引加1
        /// </summary>
        public int nProgramID;

        /// <summary>
        /// 协议中具体动作
        /// </summary>
        public int nActionType;

        /// <summary>
        /// 特效类型
        /// </summary>
        public int nEffectType;

        /// <summary>
        /// 移动速度
        /// </summary>
        public int nSpeed;

        /// <summary>
        /// 停留时间
        /// </summary>
        public int nStay;

        /// <summary>
        /// 保留1
        /// </summary>
        public int nReserved1;

        /// <summary>
        /// 保留2
        /// </summary>
        public int nReserved2;

        /// <summary>
        /// nActionType需要显示字符时，此成员为字符个数，从文字起始地址开始
        /// </summary>
        public int nTextLength;

        /// <summary>
        /// 文字起始地址
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x200)]
        public String pText;
    };

    /// <summary>
    /// 屏幕特效类型16位
    /// </summary>
    public enum s_MVS_LEDProtocol_LEDSGE
    {
        /// <summary>
        /// Each member takes the value one above the member before it, starting at 0. The enum has
        /// no explicit int, so inserting or reordering a member shifts every later value and
        /// changes the effect code put in s_MVS_LEDProtocol_Data.nEffectType.
        /// </summary>
        Empty = 0,
        /// <summary>
        /// FlipPage is 1 and Cover_Up is 2, because the values count up from Empty.
        /// </summary>
        FlipPage,     // 翻页
        Cover_Up,     // 覆盖向上
        Cover_Down,   // 覆盖向下
        Cover_Left,   // 覆盖向左
        Cover_Right,  // 覆盖向右
        Move_Up,      // 移动向上
        Move_Down,    // 移动向下
        Move_Left,    // 移动向左
        Move_Right,   // 移动向右
        /// <summary>
        /// WinShade_V is 10 and Flash is 11. These values follow from the declaration order alone,
        /// so anything placed above them moves them.
        /// </summary>
        WinShade_V,   // 水平百页窗
        Flash,        // 闪烁
        /// <summary>
        /// SinglePage_Static is 12, the highest value. The sign can only receive effects up to here
        /// unless members are added after it.
        /// </summary>
        SinglePage_Static,//静止单页
    };
    #endregion

#region 基本坐标定义

    /// <summary>
    /// 经纬度坐标结构
    /// </summary>
    public struct s_VMS_Coordinate
    {
        /// <summary>
        /// 经度
        /// </summary>
        public double Lng;

        /// <summary>
        /// 纬度
        /// </summary>
        public double Lat;
    };
#endregion
}
