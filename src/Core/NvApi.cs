/*
 * Reads and changes NVAPI driver settings (DRS) per game. Open loads nvapi64.dll, resolves each
 * entry point through nvapi_QueryInterface by numeric id, initializes, then creates one session
 * and loads settings into it; every later call passes that session handle. Profiles are located
 * with Find (driver lookup, then enumeration) or Ensure (Find, else create a user profile holding
 * the exe). Reads go through TryRead, which records LastReadStatus and LastReadPredefined, and
 * writes go through Write, which records LastWriteStatus. Changes reach the driver only after
 * Save, and the Apply methods chain Ensure, Write, Save and read-back, reporting through
 * LastError, LastNote and Trace.
 */
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Obtetec.Core;

/// <summary>
/// NVAPI 就地读写（DRS）：按游戏读取和修改驱动配置里的设置。
/// 写法按 nvapi 头文件，版本号带结构体大小。
/// </summary>
public sealed class NvApi : IDisposable
{
    // 常量接口号（不装 NVAPI SDK 也能用）
    const uint ID_Initialize      = 0x0150E828;
    const uint ID_CreateSession   = 0x0694D52E;
    const uint ID_DestroySession  = 0xDAD9CFF8;
    const uint ID_LoadSettings    = 0x375DBD6B;
    const uint ID_SaveSettings    = 0xFCBC7E14;
    const uint ID_EnumProfiles    = 0xBC371EE0;
    const uint ID_GetProfileInfo  = 0x61CD6FD6;
    const uint ID_EnumApplications= 0x7FA2173A;
    const uint ID_FindApplicationProfile = 0xEEE566B2;
    const uint ID_GetSetting      = 0x73BF8338;
    const uint ID_GetSettingAlt   = 0xEA99498D;
    const uint ID_SetSetting      = 0x577DD202;
    const uint ID_SetSettingAlt   = 0x8A2CF5F5;
    const uint ID_CreateProfile   = 0xCC176068;
    const uint ID_CreateApplication = 0x4347A9DE;
    const uint ID_EnumSettings    = 0xCFD6983E;
    const uint ID_DriverVersion   = 0x2926AAAD;
    const uint ID_DeleteSetting   = 0xE4A26362;

    // 设置 id
    const uint SrOverrideId       = 0x10E41E01;
    const uint SrPresetId         = 0x10E41DF3;
    const uint RrOverrideId       = 0x10E41E02;
    const uint RrPresetId         = 0x10E41DF7;
    const uint FgOverrideId       = 0x10E41E03;
    const uint SrModeId           = 0x10AFB768;
    const uint SrRatioId          = 0x10C7D684;
    const uint TextureFilterId    = 0x00CE2691;
    const uint PowerModeId        = 0x1057EB71;
    const uint AaTransparencyId   = 0x10F0CF2A;
    const uint ForcedModelPresetId = 0x00634291;
    const uint RebarId            = 0x000F00BA;
    const uint RebarV2Id          = 0x000BFA21;
    const uint RebarExprModesId   = 0x00C09D09;

    /// <summary>
    /// Preset value that MapPreset shows as "L" and that ApplyPreset writes for the letter text
    /// "最新"; it lies far outside the 1..15 letter range.
    /// </summary>
    const uint PresetLatest = 0x00FFFFFF;

    /// <summary>
    /// Marker for "no value": ToInt turns it into -1 and MapPreset into an empty string, so a
    /// stored value equal to it cannot be told apart from an absent one.
    /// </summary>
    public const uint VAL_NOT_SET = 0xFFFFFFFF;

    /// <summary>
    /// Delegates bound in Open from QueryInterface pointers; every one except _init and
    /// _createSession can be null on a driver that doesn't expose its id, which is why many methods
    /// check before calling.
    /// </summary>
    FnInit _init;
    FnCreateSession _createSession;
    FnHandle _destroySession, _load, _save;
    FnEnumProfile _enumProfiles;
    FnProfileInfo _profileInfo;
    FnEnumApps _enumApps;
    FnFindApp _findApp;
    FnGetSetting _getSetting;
    FnSetSetting _setSetting;
    FnCreateProfile _createProfile;
    FnCreateApp _createApp;
    FnDeleteSetting _deleteSetting;
    FnDriverVersion _driverVersion;
    FnGetBase _baseProfile;
    FnGetErr _getErr;
    /// <summary>
    /// DRS session handle from CreateSession; zero means not open (see Ready), and Dispose sets it
    /// back to zero.
    /// </summary>
    nint _session;

    /// <summary>
    /// Set by ApplyPreset, ApplySetting, ApplySrMode and ApplyAaTransparency when they return
    /// false; Open and ApplyFields report through an out parameter instead.
    /// </summary>
    public string LastError { get; private set; } = "";
    /// <summary>
    /// Non-fatal notes: Ensure sets it when it creates a profile, and ApplyPreset and ApplyFields
    /// replace it with their joined notes.
    /// </summary>
    public string LastNote { get; private set; } = "";

    /// <summary>排查用：写入过程中每一项的结果。</summary>
    public string Trace { get; private set; } = "";

    /// <summary>
    /// Mirror of the driver's application record; the field order, Pack = 8 and the three fixed
    /// 2048-character Unicode buffers set its marshaled size, which MakeVersion folds into the
    /// version word, so changing any field changes the version the driver sees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    private struct DrsApp
    {
        public uint version;
        public uint isPredefined;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string appName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string friendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string launcher;
    }

    /// <summary>
    /// Profile record; GetProfileInfo fills numOfApps, which FindByEnum and EnumGames use to size
    /// their application buffer, and isPredefined, which EnumGames turns into IsUserProfile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    private struct DrsProfile
    {
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string name;
        public uint gpuSupport;
        public uint isPredefined;
        public uint numOfApps;
        public uint numOfSettings;
    }

    /// <summary>
    /// Setting record; TryRead and Write allocate both 4100-byte arrays at full size before each
    /// call, and only the first four bytes of currentValue are read or written, as a DWORD.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Unicode)]
    private struct DrsSetting
    {
        public uint version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)] public string settingName;
        public uint settingId;
        public uint settingType;
        public uint settingLocation;
        public uint isCurrentPredefined;
        public uint isPredefinedValid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)] public byte[] predefinedValue;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4100)] public byte[] currentValue;
    }

    // NVAPI 的负数状态码按无符号比较：设置不存在 / 需要管理员权限。
    public const uint StatusSettingNotFound = 0xFFFFFF60;
    public const uint StatusNoPrivilege = 0xFFFFFF77;

    /// <summary>驱动返回的错误解释（GetErrorMessage），取不到时用 <see cref="StatusText"/>。</summary>
    public string DescribeStatus(uint status)
    {
        // Zero returns at once, so the driver is never asked to describe success.
        if (status == 0)
            return "成功";
        try
        {
            // The message interface is optional; if it is missing, throws, fails or gives empty
            // text, control falls through to StatusText.
            if (_getErr != null)
            {
                var sb = new StringBuilder(128);
                // Example: status 0xFFFFFF60 with no driver text yields "本机驱动没有导出这项设置（0xFFFFFF60）"
                // from the fallback below.
                if (_getErr(status, sb) == 0 && sb.Length > 0)
                    return $"{sb}（0x{status:X8}）";
            }
        }
        catch { }
        return StatusText(status) + $"（0x{status:X8}）";
    }

    /// <summary>
    /// Static fallback text; the MaxValue-minus-n arms are negative codes read as unsigned, so
    /// MaxValue - 4 is 0xFFFFFFFB, and anything unlisted prints as eight hex digits.
    /// </summary>
    public static string StatusText(uint status) => status switch
    {
        0 => "成功",
        StatusSettingNotFound => "本机驱动没有导出这项设置",
        StatusNoPrivilege => "需要管理员权限",
        uint.MaxValue - 8 => "结构版本不匹配",
        uint.MaxValue - 7 => "句柄无效",
        uint.MaxValue - 4 => "参数无效",
        _ => "状态码 0x" + status.ToString("X8"),
    };

    /// <summary>上一次读取的退出码（<see cref="StatusSettingNotFound"/> 表示驱动没有这一项）。</summary>
    public uint LastReadStatus { get; private set; }

    /// <summary>驱动报告这一项还是预定义值（没有用户覆盖）。</summary>
    public uint LastReadPredefined { get; private set; }

    /// <summary>上一次写入的退出码。</summary>
    public uint LastWriteStatus { get; private set; }

    /// <summary>最近一次 Save 的退出码。</summary>
    public uint LastSaveStatus { get; private set; }

    /// <summary>Ensure 是否新建过配置（驱动里本来没有这个游戏的记录）。</summary>
    public bool LastProfileCreated { get; private set; }

    /// <summary>
    /// True only between a successful Open and Dispose.
    /// </summary>
    public bool Ready => _session != 0;

    /// <summary>
    /// Packs the marshaled struct size into the low 16 bits and the version number above them; e.g.
    /// a 100-byte struct at version 1 gives 0x00010064, and a size above 0xFFFF would spill into
    /// the version bits.
    /// </summary>
    static uint MakeVersion<T>(int v) => (uint)(Marshal.SizeOf(typeof(T)) | (v << 16));

    /// <summary>
    /// Maps VAL_NOT_SET to -1 for NvConfig; other values are cast directly, so anything above
    /// int.MaxValue also comes out negative.
    /// </summary>
    static int ToInt(uint value) => value != VAL_NOT_SET ? (int)value : -1;

    /// <summary>
    /// Returns null when QueryInterface yields a zero pointer, which Open treats as a missing or
    /// optional interface.
    /// </summary>
    static T GetFn<T>(nint lib, string name, uint id) where T : Delegate
    {
        var p = QueryInterfaceNative(lib, id);
        return p != 0 ? Marshal.GetDelegateForFunctionPointer<T>(p) : null;
    }

    /// <summary>通过 nvapi_QueryInterface 按接口号取函数地址。</summary>
    static nint QueryInterfaceNative(nint lib, uint id)
    {
        // nvapi_QueryInterface is the only export looked up by name; it is looked up again for
        // every id.
        var entry = GetProcAddress(lib, "nvapi_QueryInterface");
        if (entry == 0)
            return 0;
        var qi = Marshal.GetDelegateForFunctionPointer<FnQueryInterface>(entry);
        return qi(id);
    }

    /// <summary>打开驱动并初始化；失败返回 null，原因写在 error 里。</summary>
    public static NvApi Open(out string error)
    {
        var a = new NvApi();
        var lib = LoadLibrary("nvapi64.dll");
        if (lib == 0)
        {
            error = "未找到 nvapi64.dll（需要安装 NVIDIA 显卡驱动）";
            return null;
        }
        // Initialize must return zero before any DRS interface is resolved; otherwise Open stops
        // here.
        a._init = GetFn<FnInit>(lib, "Initialize", ID_Initialize);
        if (a._init == null || a._init() != 0)
        {
            error = "NvAPI_Initialize 失败（驱动未就绪）";
            return null;
        }
        a._createSession = GetFn<FnCreateSession>(lib, "CreateSession", ID_CreateSession);
        a._destroySession = GetFn<FnHandle>(lib, "DestroySession", ID_DestroySession);
        a._load = GetFn<FnHandle>(lib, "LoadSettings", ID_LoadSettings);
        a._save = GetFn<FnHandle>(lib, "SaveSettings", ID_SaveSettings);
        a._enumProfiles = GetFn<FnEnumProfile>(lib, "EnumProfiles", ID_EnumProfiles);
        a._profileInfo = GetFn<FnProfileInfo>(lib, "GetProfileInfo", ID_GetProfileInfo);
        a._enumApps = GetFn<FnEnumApps>(lib, "EnumApplications", ID_EnumApplications);
        a._findApp = GetFn<FnFindApp>(lib, "FindApplicationProfile", ID_FindApplicationProfile);
        a._getSetting = GetFn<FnGetSetting>(lib, "GetSetting", ID_GetSetting);
        a._setSetting = GetFn<FnSetSetting>(lib, "SetSetting", ID_SetSetting);
        a._createProfile = GetFn<FnCreateProfile>(lib, "CreateProfile", ID_CreateProfile);
        a._createApp = GetFn<FnCreateApp>(lib, "CreateApplication", ID_CreateApplication);
        a._deleteSetting = GetFn<FnDeleteSetting>(lib, "DeleteProfileSetting", ID_DeleteSetting);
        a._driverVersion = GetFn<FnDriverVersion>(lib, "DriverVersion", ID_DriverVersion);
        // 全局基础配置与错误说明接口是可选的
        a._baseProfile = GetFn<FnGetBase>(lib, "GetBaseProfile", 0xDA8466A0u);
        a._getErr = GetFn<FnGetErr>(lib, "GetErrorMessage", 0x6C2D048Cu);
        // Of the DRS interfaces, only CreateSession is checked for presence here.
        if (a._createSession == null)
        {
            error = "NVAPI 缺少 DRS 接口";
            return null;
        }
        nint sess = 0;
        // A nonzero status and a zero handle both count as failure.
        if (a._createSession(ref sess) != 0 || sess == 0)
        {
            error = "无法创建 DRS 会话（请以管理员身份运行）";
            return null;
        }
        a._session = sess;
        // Settings are loaded into the session once here; later reads and writes act on this
        // session copy until Save.
        if (a._load(a._session) != 0)
        {
            error = "读取驱动配置失败";
            return null;
        }
        error = "";
        return a;
    }

    /// <summary>
    /// Overload that discards the error text.
    /// </summary>
    public static NvApi Open() => Open(out _);

    /// <summary>驱动版本如 581.42。</summary>
    public string DriverVersion
    {
        get
        {
            if (_driverVersion == null)
                return "";
            uint v = 0;
            var sb = new StringBuilder(64);
            if (_driverVersion(ref v, sb) != 0)
                return "";
            // The value is divided by 100, so 58142 formats as "581.42"; a nonzero status or a
            // missing interface gives an empty string.
            return (v / 100.0).ToString("0.00");
        }
    }

    public void Dispose()
    {
        // A second call does nothing because _session is zeroed, and exceptions from the native
        // call are swallowed.
        if (_session != 0 && _destroySession != null)
        {
            try { _destroySession(_session); } catch { }
            _session = 0;
        }
    }

    /// <summary>
    /// 在驱动的游戏清单里找到与 exe 对应的程序名：优先原厂配置里的精确项；
    /// 没有时用同一游戏的变体补齐（如 LOFI-Win64-Shipping ↔ LOFI-Win64-Shipping-DX12），带 shipping 的优先。</summary>
    public static string ResolveGameExe(IEnumerable<NvGameEntry> profiles, string exe)
    {
        // Only the trimmed file name is compared; an empty name or a null list returns the target
        // unchanged.
        var target = Path.GetFileName((exe ?? "").Trim());
        if (target.Length == 0 || profiles == null)
            return target;

        var all = profiles as IList<NvGameEntry> ?? profiles.ToList();
        var baseName = Path.GetFileNameWithoutExtension(target);

        // Exact file-name matches, case-insensitive; a predefined (non-user) profile entry wins
        // over user ones.
        var exact = all
            .Where(p => string.Equals(Path.GetFileName(p.Exe), target, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var best = exact.FirstOrDefault(p => !p.IsUserProfile);
        if (best != null)
            return Path.GetFileName(best.Exe);

        // Variants are other entries whose base name starts with the target's base name plus "-";
        // e.g. target "LOFI-Win64-Shipping.exe" matches "LOFI-Win64-Shipping-DX12.exe", but not
        // the other way round.
        var variants = all
            .Where(p =>
            {
                var e = Path.GetFileName(p.Exe);
                return !string.Equals(e, target, StringComparison.OrdinalIgnoreCase)
                    && Path.GetFileNameWithoutExtension(e).StartsWith(baseName + "-", StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
        // Among predefined variants, entries whose full Exe text contains "shipping" sort first;
        // with no predefined variant the first variant in list order is taken.
        var fuzzy = variants
            .Where(p => !p.IsUserProfile)
            .OrderBy(p => p.Exe.Contains("shipping", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault()
            ?? variants.FirstOrDefault();
        if (fuzzy != null)
            return Path.GetFileName(fuzzy.Exe);

        // Last resort: a user-profile exact match, else the trimmed target itself.
        return exact.Count > 0 ? Path.GetFileName(exact[0].Exe) : target;
    }

    /// <summary>从 DRS 里找出某个 exe 所属的 profile；找不到返回 0。</summary>
    nint Find(string exe)
    {
        // 先用驱动自带的查找，找不到再逐个枚举 profile 按文件名比对
        if (_findApp != null)
        {
            // The driver also fills the app record; only the profile handle is used.
            var app = new DrsApp { version = MakeVersion<DrsApp>(1) };
            nint profile = 0;
            try
            {
                // A throwing native call is swallowed so the enumeration fallback below still
                // runs.
                if (_findApp(_session, exe, ref profile, ref app) == 0 && profile != 0)
                    return profile;
            }
            catch
            {
            }
        }
        return FindByEnum(exe);
    }

    nint FindByEnum(string exe)
    {
        if (!Ready || _enumProfiles == null || _profileInfo == null || _enumApps == null)
            return 0;
        var target = Path.GetFileName((exe ?? "").Trim());
        if (target.Length == 0)
            return 0;
        // EnumProfiles is called with rising indexes until it returns nonzero; idx is bumped
        // before any continue so a skipped profile is not read twice.
        uint idx = 0;
        nint p = 0;
        while (_enumProfiles(_session, idx, ref p) == 0)
        {
            idx++;
            var info = new DrsProfile { version = MakeVersion<DrsProfile>(1) };
            if (_profileInfo(_session, p, ref info) != 0 || info.numOfApps == 0)
                continue;
            uint n = info.numOfApps;
            int sz = Marshal.SizeOf(typeof(DrsApp));
            // One DrsApp slot per app reported by GetProfileInfo.
            var buf = Marshal.AllocHGlobal(sz * (int)n);
            try
            {
                // Only the first record's version word is set before EnumApplications.
                Marshal.WriteInt32(buf, (int)MakeVersion<DrsApp>(1));
                // n goes in as capacity and comes back as the count returned; a continue here
                // still runs the finally that frees buf.
                if (_enumApps(_session, p, 0, ref n, buf) != 0)
                    continue;
                for (int i = 0; i < (int)n; i++)
                {
                    var a = Marshal.PtrToStructure<DrsApp>(nint.Add(buf, i * sz));
                    if (string.IsNullOrWhiteSpace(a.appName))
                        continue;
                    // Matches the full app name against exe as given, or the file name against the
                    // trimmed target, both case-insensitive; the first match across all profiles
                    // wins.
                    if (string.Equals(a.appName, exe, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileName(a.appName), target, StringComparison.OrdinalIgnoreCase))
                        return p;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        return 0;
    }

    /// <summary>驱动里还没有这个游戏时新建一个用户配置并挂上这个 exe。</summary>
    nint Ensure(string exe)
    {
        var p = Find(exe);
        if (p != 0)
            return p;
        // The new profile is named "OBTETEC " plus the exe text as given, and that exe becomes its
        // only application.
        var pinfo = new DrsProfile { version = MakeVersion<DrsProfile>(1), name = "OBTETEC " + exe };
        nint np = 0;
        if (_createProfile(_session, ref pinfo, ref np) != 0)
            return 0;
        var a = new DrsApp { version = MakeVersion<DrsApp>(1), appName = exe };
        if (_createApp(_session, np, ref a) != 0)
            return 0;
        // LastProfileCreated and LastNote are set only on this creation path.
        LastProfileCreated = true;
        LastNote = "驱动里没有这个游戏的原厂配置，已创建 OBTETEC 用户配置；NVIDIA App 的程序设置里可能看不到这一项";
        return np;
    }

    // —— 按游戏配置（供上层直接调用）——

    /// <summary>枚举 DRS 里所有带 app 的 profile，一个 app 一条记录。</summary>
    public List<NvGameEntry> EnumGames()
    {
        // Same walk as FindByEnum, but it collects every app; profiles whose info fails or that
        // have no apps add nothing.
        var list = new List<NvGameEntry>();
        if (!Ready || _enumProfiles == null) return list;
        uint idx = 0;
        nint p = 0;
        while (_enumProfiles(_session, idx, ref p) == 0)
        {
            idx++;
            var info = new DrsProfile { version = MakeVersion<DrsProfile>(1) };
            if (_profileInfo(_session, p, ref info) != 0 || info.numOfApps == 0) continue;
            uint n = info.numOfApps;
            int sz = Marshal.SizeOf(typeof(DrsApp));
            var buf = Marshal.AllocHGlobal(sz * (int)n);
            try
            {
                Marshal.WriteInt32(buf, (int)MakeVersion<DrsApp>(1));
                if (_enumApps(_session, p, 0, ref n, buf) != 0) continue;
                for (int i = 0; i < (int)n; i++)
                {
                    var a = Marshal.PtrToStructure<DrsApp>(nint.Add(buf, i * sz));
                    if (string.IsNullOrEmpty(a.appName)) continue;
                    // One entry per app; Name falls back to the profile name when the friendly
                    // name is empty, and IsUserProfile is true when the profile is not predefined.
                    list.Add(new NvGameEntry
                    {
                        Name = string.IsNullOrEmpty(a.friendlyName) ? info.name : a.friendlyName,
                        Exe = a.appName,
                        Profile = info.name,
                        IsUserProfile = info.isPredefined == 0,
                    });
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        return list;
    }

    /// <summary>读 DWORD；取不到返回 VAL_NOT_SET，调用方据此回退默认。</summary>
    public uint Read(nint profile, uint id)
    {
        // Example: a setting the driver lacks leaves LastReadStatus at StatusSettingNotFound and
        // returns VAL_NOT_SET.
        return TryRead(profile, id, out uint v) ? v : VAL_NOT_SET;
    }

    /// <summary>读一个设置，同时记下驱动退出码与「预定义」标志；拿不到有效值返回 false。</summary>
    public bool TryRead(nint profile, uint id, out uint value)
    {
        value = 0;
        if (_getSetting == null)
            return false;
        var s = new DrsSetting
        {
            version = MakeVersion<DrsSetting>(1),
            predefinedValue = new byte[4100],
            currentValue = new byte[4100],
        };
        // The status is stored before any other check so probes can report it on failure;
        // LastReadPredefined is updated only on success, so after a failed read it still holds the
        // previous read's flag.
        LastReadStatus = (uint)_getSetting(_session, profile, id, ref s);
        if (LastReadStatus != 0)
            return false;
        LastReadPredefined = s.isCurrentPredefined;
        if (s.currentValue == null || s.currentValue.Length < 4)
            return false;
        value = BitConverter.ToUInt32(s.currentValue, 0);
        return true;
    }

    /// <summary>写 DWORD。</summary>
    public bool Write(nint profile, uint id, uint value)
    {
        if (_setSetting == null) return false;
        // settingName is filled only for RebarV2Id; every other setting is identified by id alone,
        // as a DWORD at the default location.
        var s = new DrsSetting
        {
            version = MakeVersion<DrsSetting>(1),
            settingName = id == RebarV2Id ? "rBAR - Enable v2" : "",
            settingId = id,
            settingType = 0,       // NVDRS_DWORD_TYPE
            settingLocation = 0,
            predefinedValue = new byte[4100],
            currentValue = new byte[4100]
        };
        // The value goes into the first four bytes of currentValue; predefinedValue stays all
        // zero.
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, s.currentValue, 0, 4);
        LastWriteStatus = (uint)_setSetting(_session, profile, ref s);
        return LastWriteStatus == 0;
    }

    bool WriteOptional(nint profile, uint id, uint value) => Write(profile, id, value) || LastWriteStatus == StatusSettingNotFound;

    /// <summary>把会话里的修改保存到驱动。</summary>
    public bool Save()
    {
        if (_save == null)
            return false;
        // The status is kept even on success, so LastSaveStatus reads 0 after a good save.
        LastSaveStatus = (uint)_save(_session);
        return LastSaveStatus == 0;
    }

    /// <summary>读全局基础配置里的一组设置（排查用）。</summary>
    public string ProbeBase(uint[] ids)
    {
        // Reads through the global base profile handle in place of a game profile.
        if (!Ready || _baseProfile == null)
            return "base api 不可用" + Environment.NewLine;
        nint s = 0;
        uint st = (uint)_baseProfile(_session, ref s);
        var sb = new StringBuilder("base status=" + st + " handle=" + (s != 0) + Environment.NewLine);
        if (st != 0 || s == 0)
            return sb.ToString();
        foreach (var id in ids)
        {
            // Each line shows the TryRead status; value prints 0 when the read fails because
            // TryRead zeroes it first.
            bool ok = TryRead(s, id, out uint v);
            sb.AppendLine("base id=" + id + " ok=" + ok + " status=" + LastReadStatus + " value=" + v);
        }
        return sb.ToString();
    }

    public string WriteTest(string exe, uint id, uint value)
    {
        var sb = new StringBuilder();
        if (!Ready)
            return "nvapi 未就绪：" + LastError + Environment.NewLine;
        // Ensure may create a user profile as a side effect, even though the setting is deleted
        // again below.
        var p = Ensure(exe);
        sb.AppendLine("ensure=" + (p != 0 ? "ok" : "失败"));
        if (p == 0)
            return sb.ToString();
        // The write and save results are printed, not checked, so the delete and second save run
        // even when the write failed.
        Write(p, id, value);
        sb.AppendLine("write=" + LastWriteStatus + " " + DescribeStatus(LastWriteStatus) + " id=0x" + id.ToString("X"));
        Save();
        sb.AppendLine("save=" + LastSaveStatus + " " + DescribeStatus(LastSaveStatus));
        // 测试写入完再删掉
        if (_deleteSetting != null)
        {
            uint st = (uint)_deleteSetting(_session, p, id);
            sb.AppendLine("delete=" + st);
            Save();
            sb.AppendLine("save2=" + LastSaveStatus);
        }
        return sb.ToString();
    }

    /// <summary>按 id 读出原始值与驱动退出码（排查用）。</summary>
    public string ProbeRaw(string exe, uint[] ids)
    {
        var sb = new StringBuilder();
        if (!Ready)
            return "nvapi 未就绪：" + LastError + Environment.NewLine;
        // Find, not Ensure, so probing never creates a profile; with no profile TryRead still runs
        // with handle 0 and its status is printed.
        var p = Find(exe);
        sb.AppendLine("profile=" + (p != 0 ? "有" : "无") + " exe=" + exe);
        foreach (var id in ids)
        {
            bool ok = TryRead(p, id, out uint v);
            sb.AppendLine("id=" + id + " ok=" + ok + " status=" + LastReadStatus + " value=" + v);
        }
        return sb.ToString();
    }

    /// <summary>读用户 profile 里的值；预定义值不当作「用户设过的值」。</summary>
    bool ReadUserValue(nint profile, uint id, out uint value)
    {
        // True only when the read succeeded and the driver marks the value as not predefined; a
        // predefined value is treated as unset.
        value = VAL_NOT_SET;
        return TryRead(profile, id, out value) && LastReadPredefined == 0;
    }

    public NvConfig GetConfig(string exe)
    {
        var cfg = new NvConfig();
        if (!Ready)
        {
            cfg.Found = false;
            return cfg;
        }
        // Find, not Ensure, so reading a config never creates a profile; Found is false when none
        // exists.
        var p = Find(exe);
        if (p == 0)
        {
            cfg.Found = false;
            return cfg;
        }
        cfg.Found = true;
        uint sr = VAL_NOT_SET;
        uint srPreset = VAL_NOT_SET;
        // Each field becomes -1 unless the driver holds a user value for it.
        if (!ReadUserValue(p, SrOverrideId, out sr)) sr = VAL_NOT_SET;
        if (!ReadUserValue(p, SrPresetId, out srPreset)) srPreset = VAL_NOT_SET;
        cfg.SrOverride = ToInt(sr);
        cfg.SrMode = ToInt(ReadUserValue(p, SrModeId, out uint sm) ? sm : VAL_NOT_SET);
        cfg.RrOverride = ToInt(ReadUserValue(p, RrOverrideId, out uint rr) ? rr : VAL_NOT_SET);
        cfg.FgOverride = ToInt(ReadUserValue(p, FgOverrideId, out uint fg) ? fg : VAL_NOT_SET);
        cfg.TextureFilter = ToInt(ReadUserValue(p, TextureFilterId, out uint tf) ? tf : VAL_NOT_SET);
        cfg.PowerMode = ToInt(ReadUserValue(p, PowerModeId, out uint pm) ? pm : VAL_NOT_SET);
        cfg.AaTransparency = ToInt(ReadUserValue(p, AaTransparencyId, out uint aa) ? aa : VAL_NOT_SET);
        // 只有 SR 覆盖打开时预设才有意义
        cfg.Preset = MapPreset(sr == 1 ? srPreset : VAL_NOT_SET);
        return cfg;
    }

    /// <summary>预设值转字母：1..15 → A..O，最新 → L，其他为空。</summary>
    public static string MapPreset(uint value)
    {
        if (value == VAL_NOT_SET)
            return "";
        if (value == PresetLatest)
            return "L";
        // Example: 12 gives 'A' + 11 = 'L', the same letter PresetLatest maps to.
        if (value >= 1 && value <= 15)
            return ((char)('A' + value - 1)).ToString();
        return "";
    }

    // —— 写入入口 ——

    /// <summary>打开/关闭 DLSS 覆盖并写入预设字母（A..O 或「最新」），保存后读回校验。</summary>
    public bool ApplyPreset(string exe, bool enabled, string letter)
    {
        var p = Ensure(exe);
        if (p == 0) { LastError = "无法创建或找到该游戏配置"; return false; }
        // Default 8 applies when letter is null, empty, longer than one character or outside A..O,
        // unless it is "最新"; e.g. "C" gives 3.
        uint preset = 8;
        if (!string.IsNullOrEmpty(letter) && letter.Length == 1 && letter[0] >= 'A' && letter[0] <= 'O')
            preset = (uint)(letter[0] - 'A') + 1;
        else if (letter == "最新")
            preset = PresetLatest;
        int wrote = 0; var skipped = new List<string>(); uint hardFail = 0;
        // Writes one item and records it in Trace; wrote counts successes, skipped collects
        // optional items the driver lacks, and hardFail keeps the status of the latest other
        // failure.
        void Put(uint id, uint value, string label, bool required)
        {
            if (Write(p, id, value))
            {
                wrote++;
                Trace += label + "=ok;";
                return;
            }
            Trace += label + "=" + DescribeStatus(LastWriteStatus) + ";";
            // Only optional items may be skipped on not-found; not-found on a required SR item, or
            // any other failure, becomes hardFail.
            if (LastWriteStatus == StatusSettingNotFound && !required) { skipped.Add(label); return; }
            hardFail = LastWriteStatus;
        }
        uint on = enabled ? 1u : 0u;
        Put(SrOverrideId, on, "SR 覆盖", required: true);
        Put(SrPresetId, preset, "SR 预设", required: true);
        Put(RrOverrideId, on, "RR 覆盖", required: false);
        Put(RrPresetId, preset, "RR 预设", required: false);
        // The forced model preset is deleted whatever its prior state, and the Trace entry is
        // written without checking the delete result.
        Delete(p, ForcedModelPresetId);
        Trace += "强制模型预设=cleared;";
        // Checked before the wrote count, so a privilege failure reports the admin message even if
        // other items succeeded.
        if (hardFail != 0) { LastError = hardFail == StatusNoPrivilege ? "这一项必须以管理员身份运行才能写入" : "驱动拒绝写入（" + StatusText(hardFail) + "）"; return false; }
        if (wrote == 0) { LastError = "本机驱动没有导出 DLSS 预设相关设置"; return false; }
        if (!Save()) { LastError = "驱动拒绝保存（" + StatusText(LastSaveStatus) + "）"; return false; }
        // Read-back after Save must show the written on/off value as a user (non-predefined)
        // value.
        if (!TryRead(p, SrOverrideId, out uint back) || back != on || LastReadPredefined != 0)
        {
            LastError = "驱动没有保存 DLSS 覆盖，NVIDIA App 里仍会显示默认；请确认驱动版本，或用管理员身份重试";
            return false;
        }
        // The preset is verified only when enabling; turning off checks just the override.
        if (enabled)
        {
            if (!TryRead(p, SrPresetId, out uint backPreset) || backPreset != preset || LastReadPredefined != 0)
            {
                LastError = "驱动没有保存 DLSS 预设，NVIDIA App 里仍会显示默认；请确认驱动版本，或用管理员身份重试";
                return false;
            }
        }
        var notes = new List<string>();
        if (LastProfileCreated) notes.Add("驱动里没有原厂配置，已创建 OBTETEC 用户配置，NVIDIA App 可能不显示这一项");
        if (skipped.Count > 0) notes.Add("已跳过本机驱动没有的项：" + string.Join("、", skipped));
        LastNote = string.Join("；", notes);
        return true;
    }

    /// <summary>按 ID 写单个设置并保存（UI 按 ID 编辑的后端）。</summary>
    public bool ApplySetting(string exe, uint settingId, uint value)
    {
        var p = Ensure(exe);
        if (p == 0) { LastError = "无法创建或找到该游戏配置"; return false; }
        // Save runs only when Write succeeded; unlike ApplyPreset and ApplyFields there is no
        // read-back check.
        bool ok = Write(p, settingId, value) && Save();
        if (!ok) LastError = "驱动拒绝写入（" + StatusText(LastWriteStatus) + "）";
        return ok;
    }

    /// <summary>写超分模式；模式 6 时同时写自定义比例。</summary>
    public bool ApplySrMode(string exe, int mode, int ratio = 50)
    {
        var p = Ensure(exe);
        if (p == 0) { LastError = "无法创建或找到该游戏配置"; return false; }
        bool ok = Write(p, SrModeId, (uint)mode);
        // The ratio is written only for mode 6 with a positive ratio; e.g. ApplySrMode(exe, 6)
        // writes mode 6, then ratio 50, then saves.
        if (ok && mode == 6 && ratio > 0)
            ok = Write(p, SrRatioId, (uint)ratio);
        if (ok)
            ok = Save();
        if (!ok) LastError = "驱动拒绝写入（" + StatusText(LastWriteStatus) + "）";
        return ok;
    }

    /// <summary>
    /// Same Ensure, Write, Save chain as ApplySetting, fixed to the AA transparency id.
    /// </summary>
    public bool ApplyAaTransparency(string exe, int mode)
    {
        var p = Ensure(exe);
        if (p == 0) { LastError = "无法创建或找到该游戏配置"; return false; }
        bool ok = Write(p, AaTransparencyId, (uint)mode) && Save();
        if (!ok) LastError = "驱动拒绝写入（" + StatusText(LastWriteStatus) + "）";
        return ok;
    }

    /// <summary>删除用户覆盖，恢复驱动默认。</summary>
    public bool Delete(nint profile, uint id)
    {
        // False when the interface is missing, the driver returns nonzero or the call throws;
        // nothing is saved here.
        if (_deleteSetting == null)
            return false;
        try
        {
            return _deleteSetting(_session, profile, id) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>读一组设置的现状。驱动没有 rBAR v2 项时按 Rebar Expr Modes 折算，都没有按 Auto(1)。</summary>
    public Dictionary<uint, NvFieldState> Probe(string exe, IEnumerable<uint> ids)
    {
        var result = new Dictionary<uint, NvFieldState>();
        // When not Ready or no profile is found, each id gets an NvFieldState with only Id set.
        var p = Ready ? Find(exe) : 0;
        foreach (var id in ids)
        {
            var st = new NvFieldState { Id = id };
            if (p != 0)
            {
                st.Exists = TryRead(p, id, out uint v);
                // Value is copied even on a failed read, where TryRead leaves it 0.
                st.Value = v;
                st.Status = LastReadStatus;
                st.IsPredefined = LastReadPredefined != 0;
                // For rBAR v2 that the driver cannot read, the state is derived from Rebar Expr
                // Modes instead.
                if (id == RebarV2Id && !st.Exists)
                {
                    if (TryRead(p, RebarExprModesId, out uint modes))
                    {
                        st.Exists = true;
                        // Example: modes 2 gives 2, modes 5 gives 1, modes 0 gives 0.
                        st.Value = modes == 2 ? 2u : modes != 0 ? 1u : 0u;
                        st.Status = 0;
                        st.IsPredefined = LastReadPredefined != 0;
                    }
                    else
                    {
                        // With neither setting readable, the field is reported as an existing,
                        // non-predefined Auto value of 1.
                        st.Exists = true;
                        st.Value = 1;
                        st.Status = 0;
                        st.IsPredefined = false;
                    }
                }
            }
            result[id] = st;
        }
        return result;
    }

    /// <summary>批量写入（值为 null 表示恢复默认），保存后逐项读回校验。
    /// bestEffort 里的项失败只记进 LastNote，不让整单失败。</summary>
    public bool ApplyFields(string exe, IReadOnlyList<(uint Id, uint? Value)> fields, out string error, IReadOnlyCollection<uint> bestEffort = null)
    {
        error = "";
        LastNote = "";
        var best = bestEffort ?? Array.Empty<uint>();
        var notes = new List<string>();
        // A list of only restores (all null) uses Find, so it never creates a profile and succeeds
        // at once when none exists.
        bool anyWrite = fields.Any(f => f.Value.HasValue);
        var p = anyWrite ? Ensure(exe) : Find(exe);
        if (anyWrite && p == 0) { error = "无法创建或找到该游戏配置"; return false; }
        if (p == 0) return true;
        // LastNote was cleared above, so any text here came from Ensure creating a profile.
        if (!string.IsNullOrEmpty(LastNote)) notes.Add(LastNote);
        var changes = new List<(uint Id, uint? Value, bool BestEffort)>();
        foreach (var f in fields)
        {
            if (f.Value.HasValue)
            {
                uint want = f.Value.Value;
                // A value already equal to the target is skipped without writing, even when it is
                // still the predefined value.
                if (TryRead(p, f.Id, out uint cur) && cur == want)
                {
                    if (best.Contains(f.Id)) notes.Add(SettingLabel(f.Id) + " 已是目标值，无需覆盖");
                    continue;
                }
                if (Write(p, f.Id, want))
                {
                    changes.Add((f.Id, want, best.Contains(f.Id)));
                    continue;
                }
                // When the driver lacks rBAR v2, the wish is mapped onto Rebar Expr Modes: 1
                // (Auto) deletes it, 2 writes 2, any other value writes 0.
                if (f.Id == RebarV2Id && LastWriteStatus == StatusSettingNotFound)
                {
                    if (want == 1)
                    {
                        Delete(p, RebarExprModesId);
                        changes.Add((RebarExprModesId, null, false));
                        notes.Add("本机驱动未导出 rBAR - Enable v2，已按 Auto 清除 Rebar Expr Modes");
                        continue;
                    }
                    uint mapped = want == 2 ? 2u : 0u;
                    if (!Write(p, RebarExprModesId, mapped))
                    {
                        error = "V2 原项不可写，映射到 Rebar Expr Modes 也失败（" + StatusText(LastWriteStatus) + "）";
                        return false;
                    }
                    changes.Add((RebarExprModesId, mapped, false));
                    notes.Add("本机驱动未导出 rBAR - Enable v2，已写入 Rebar Expr Modes");
                    continue;
                }
                // Best-effort ids that fail to write are noted and skipped; every other failure
                // ends the batch before Save, so earlier writes stay unsaved.
                if (best.Contains(f.Id))
                {
                    notes.Add(DescribeStatus(LastWriteStatus) + "：" + SettingLabel(f.Id) + " 未写入，已跳过");
                    continue;
                }
                error = LastWriteStatus == StatusSettingNotFound ? "本机驱动没有导出这一项，NVAPI 写不进去，只能在 NVIDIA App 里改"
                    : LastWriteStatus == StatusNoPrivilege ? "这一项必须以管理员身份运行才能写入"
                    : "驱动拒绝写入（" + StatusText(LastWriteStatus) + "）";
                return false;
            }
            // A null value deletes the user override; the delete result is not checked here but is
            // verified after Save, and clearing rBAR v2 also clears Rebar Expr Modes.
            Delete(p, f.Id);
            changes.Add((f.Id, null, best.Contains(f.Id)));
            if (f.Id == RebarV2Id)
            {
                Delete(p, RebarExprModesId);
                changes.Add((RebarExprModesId, null, false));
            }
        }
        // One Save covers every write and delete in the batch.
        if (!Save()) { error = "驱动拒绝保存配置（" + StatusText(LastSaveStatus) + "）"; return false; }
        foreach (var c in changes)
        {
            if (c.Value.HasValue)
            {
                // A written value counts only if it reads back equal and is not marked predefined.
                if (TryRead(p, c.Id, out uint back) && back == c.Value.Value && LastReadPredefined == 0)
                    continue;
                string why = LastReadPredefined != 0 ? "驱动仍把这项当成预定义值，没有保存用户覆盖" : "驱动没有保存这项设置（写入后读回不一致）";
                if (c.BestEffort)
                {
                    notes.Add(SettingLabel(c.Id) + "：" + why);
                    continue;
                }
                error = why + "；NVIDIA App 里也会显示默认";
                return false;
            }
            // For a deletion, a successful non-predefined read means a user value remains, so the
            // restore did not take effect.
            if (TryRead(p, c.Id, out _) && LastReadPredefined == 0)
            {
                if (c.BestEffort)
                    notes.Add(SettingLabel(c.Id) + "：驱动没有恢复默认值");
                else
                {
                    error = "驱动没有恢复这一项的默认值";
                    return false;
                }
            }
        }
        LastNote = string.Join("；", notes);
        return true;
    }

    /// <summary>
    /// Only the three rBAR ids have names; any other id prints as 0x plus eight hex digits.
    /// </summary>
    static string SettingLabel(uint id) => id switch
    {
        RebarId => "rBAR - Enable",
        RebarV2Id => "rBAR - Enable v2",
        RebarExprModesId => "Rebar Expr Modes",
        _ => "0x" + id.ToString("X8"),
    };

    /// <summary>
    /// Signatures for the QueryInterface pointers; each returns the NVAPI status as int, which
    /// callers cast to uint to compare with the status constants.
    /// </summary>
    delegate int FnCreateApp(nint session, nint profile, ref DrsApp app);
    delegate int FnCreateProfile(nint session, ref DrsProfile info, ref nint profile);
    delegate int FnCreateSession(ref nint session);
    delegate int FnDeleteSetting(nint session, nint profile, uint id);
    /// <summary>
    /// The version text arrives as an ANSI string into the caller's StringBuilder.
    /// </summary>
    delegate int FnDriverVersion(ref uint version, [MarshalAs(UnmanagedType.LPStr)] StringBuilder text);
    delegate int FnEnumApps(nint session, nint profile, uint start, ref uint count, nint buffer);
    delegate int FnEnumProfile(nint session, uint index, ref nint profile);
    /// <summary>
    /// The app name is passed as a wide string, matching the Unicode structs.
    /// </summary>
    delegate int FnFindApp(nint session, [MarshalAs(UnmanagedType.LPWStr)] string app, ref nint profile, ref DrsApp appInfo);
    delegate int FnGetBase(nint session, ref nint profile);
    delegate int FnGetErr(uint nr, [MarshalAs(UnmanagedType.LPStr)] StringBuilder desc);
    delegate int FnGetSetting(nint session, nint profile, uint id, ref DrsSetting setting);
    delegate int FnHandle(nint session);
    delegate int FnInit();
    delegate int FnProfileInfo(nint session, nint profile, ref DrsProfile info);
    delegate nint FnQueryInterface(uint id);
    delegate int FnSetSetting(nint session, nint profile, ref DrsSetting setting);

    /// <summary>
    /// Loads the driver library by file name through the normal Windows search order.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint LoadLibrary(string path);

    /// <summary>
    /// ANSI because GetProcAddress takes export names as narrow strings.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, SetLastError = true)]
    static extern nint GetProcAddress(nint lib, string proc);
}
