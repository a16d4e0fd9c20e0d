/*
 * Runs a console check for BravaVia Bluetooth Only. It gets a report from BluetoothDiagnostics,
 * looks on disk for the helper executable, and prints both. If the PC can host, it stops there.
 * Otherwise it prints numbered steps for each known problem slug and offers fixes: automatically
 * with --fix, or through a menu when interactive. It then collects the report again, so the final
 * verdict and exit code reflect any fix. Fix actions are string slugs shared by the menu,
 * ActionLabel and BluetoothDiagnostics.ApplyFixAsync.
 */
using System.Text;

namespace BravaVia.NearbyBluetoothHelper;

/// <summary>
/// Interactive Windows-only diagnostics + best-effort fixes for Bluetooth Only.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static class BluetoothDoctor {
  /// <summary>
  /// Returns 0 only when the final report says the PC can host, and 1 otherwise. A join-only PC
  /// therefore prints JOIN ONLY and still returns 1.
  /// </summary>
  internal static async Task<int> RunAsync(String[] args) {
    // Passing false to UTF8Encoding writes no byte-order mark, and UTF-8 lets the Chinese text and
    // symbols such as ✓ and → print as written.
    Console.OutputEncoding = new UTF8Encoding(false);
    Console.InputEncoding = Encoding.UTF8;

    // Flags match exactly and case-sensitively, and other arguments are ignored. Both flags can be
    // set together: fixes then run unattended and neither prompt nor pause appears.
    var autoFix = args.Any(a => a is "--fix" or "-f" or "/fix");
    var nonInteractive = args.Any(a => a is "--check" or "-c" or "/check");

    WriteHeader();
    var report = await BluetoothDiagnostics.CollectAsync();
    var helpers = FindBravaViaHelpers();
    WriteReport(report, helpers);

    // The early return skips the instructions, the fixes and the second report collection, since
    // nothing needs changing.
    if (report.CanHost) {
      Console.WriteLine();
      Console.WriteLine("✓ 此 PC 已满足 BravaVia「Bluetooth Only」条件。");
      Console.WriteLine("  打开 BravaVia → ShareFlow / Nearby → 应能看到 Bluetooth Only 开关。");
      Console.WriteLine();
      Console.WriteLine("✓ This PC is ready for BravaVia Bluetooth Only.");
      if (helpers.Count == 0) {
        Console.WriteLine();
        Console.WriteLine("! 未在本机找到 BravaVia 安装目录中的 helper；若你是从完整安装包启动的 App，可忽略。");
        Console.WriteLine("! No BravaVia install helper found on disk; ignore if you launch a full installer build.");
      }
      if (!nonInteractive) Pause();
      return 0;
    }

    Console.WriteLine();
    if (report.CanJoin) {
      Console.WriteLine("~ 此 PC 可以「加入」蓝牙会话，但不能自己「发起」。");
      Console.WriteLine("~ This PC can join a Bluetooth session but cannot host one.");
      Console.WriteLine();
    }
    Console.WriteLine("✗ 尚未满足完整的 Bluetooth Only。下面按优先级处理：");
    Console.WriteLine("✗ Bluetooth Only is not fully ready. Follow the steps below:");
    Console.WriteLine();
    WriteInstructions(report, helpers);

    // With --check alone no fixes run. With --fix the suggested fixes run even if --check is also
    // given.
    if (autoFix || !nonInteractive) {
      Console.WriteLine();
      await OfferFixesAsync(report, autoFix, nonInteractive);
    }

    // The report is collected again so the verdict sees the effect of any fix just applied.
    // Without this, a radio turned on a moment ago would still read as NOT READY.
    report = await BluetoothDiagnostics.CollectAsync();
    Console.WriteLine();
    Console.WriteLine(report.CanHost
      ? "结果：现在已可用 / Result: READY"
      : report.CanJoin
        ? "结果：只能加入，不能发起 / Result: JOIN ONLY"
        : "结果：仍不可用，请按上面说明操作后重开本工具 / Result: NOT READY — re-run after fixing");
    if (!nonInteractive) Pause();
    return report.CanHost ? 0 : 1;
  }

  private static void WriteHeader() {
    Console.WriteLine("════════════════════════════════════════════════════════");
    Console.WriteLine("  BravaVia · Bluetooth Only 诊断 / Doctor");
    Console.WriteLine("  检测 Nearby 蓝牙所需条件，并尝试自动修复可修项");
    Console.WriteLine("════════════════════════════════════════════════════════");
    Console.WriteLine();
  }

  private static void WriteReport(DiagnosticsMessage report, List<String> helpers) {
    Console.WriteLine("—— 检测结果 / Report ——");
    Console.WriteLine($"  OS:          {report.Os}");
    Console.WriteLine($"  Arch:        {report.Arch}");
    Console.WriteLine($"  Win10.19041+: {(report.OsOk ? "yes" : "NO")}");
    Console.WriteLine($"  Adapter:     {(report.Adapter ? "yes" : "NO")}");
    if (report.Adapter) {
      Console.WriteLine($"  Radio:       {report.Radio ?? "?"} ({(String.IsNullOrEmpty(report.RadioName) ? "unnamed" : report.RadioName)})");
      Console.WriteLine($"  BLE:         {(report.Ble ? "yes" : "NO")}");
      Console.WriteLine($"  Host role:   {(report.Peripheral ? "yes" : "NO")} (peripheral)");
      Console.WriteLine($"  Join role:   {(report.Central ? "yes" : "NO")} (central)");
    }
    if (helpers.Count > 0) {
      Console.WriteLine($"  Helper:");
      // Only the first five paths are listed, though the full list still decides whether the
      // helper counts as missing.
      foreach (var h in helpers.Take(5)) Console.WriteLine($"    {h}");
    } else {
      Console.WriteLine($"  Helper:      (not found on disk)");
    }
    Console.WriteLine($"  Can host:    {(report.CanHost ? "YES" : "NO")}");
    Console.WriteLine($"  Can join:    {(report.CanJoin ? "YES" : "NO")}");
    if (!String.IsNullOrEmpty(report.Detail))
      Console.WriteLine($"  Detail:      {report.Detail}");
  }

  /// <summary>
  /// Holds the bilingual summary and instruction text printed for one problem slug.
  /// </summary>
  private sealed record ProblemCopy(
    String SummaryZh,
    String SummaryEn,
    String InstructionZh,
    String InstructionEn);

  /// <summary>
  /// Keys must equal the slugs in report.Problems exactly, because the comparer is ordinal and
  /// case-sensitive. A slug with no entry here is silently skipped by WriteInstructions.
  /// </summary>
  private static readonly IReadOnlyDictionary<String, ProblemCopy> Copy = new Dictionary<String, ProblemCopy>(System.StringComparer.Ordinal) {
    ["not-windows"] = new("不是 Windows。", "Not Windows.", "请在 Windows 10/11 真机上运行此工具与 BravaVia。", "Run this tool and BravaVia on a real Windows 10/11 PC."),
    ["os-version"] = new("Windows 版本过旧（需要 10 2004 / build 19041+）。", "Windows is too old (need 10 2004 / build 19041+).", "设置 → Windows 更新，升级到 Windows 10 2004 或 Windows 11。", "Settings → Windows Update, upgrade to Windows 10 2004 or Windows 11."),
    ["no-adapter"] = new("未检测到蓝牙适配器。", "No Bluetooth adapter found.", "安装/启用机内蓝牙，或插入支持 BLE 的 USB 蓝牙适配器，并安装厂商驱动。然后打开「设备管理器 → 蓝牙」确认无感叹号。", "Enable built-in Bluetooth or plug in a BLE USB adapter and install the vendor driver. Check Device Manager → Bluetooth for errors."),
    ["no-radio"] = new("无法查询蓝牙无线电状态。", "Could not query the Bluetooth radio.", "重启电脑；在设备管理器中卸载并重新扫描蓝牙设备；更新主板/适配器驱动。", "Reboot; in Device Manager uninstall/rescan Bluetooth devices; update motherboard/adapter drivers."),
    ["radio-off"] = new("蓝牙已关闭。", "Bluetooth is turned off.", "打开 设置 → 蓝牙和设备 → 蓝牙，或允许本工具尝试自动打开。", "Turn on Settings → Bluetooth & devices → Bluetooth, or allow this tool to try turning it on."),
    ["radio-disabled"] = new("蓝牙被硬件开关或系统策略禁用。", "Bluetooth is disabled by hardware or policy.", "检查机身蓝牙开关 / BIOS / 飞行模式；企业电脑联系管理员解除策略限制。", "Check the hardware Bluetooth switch / BIOS / airplane mode; on managed PCs ask IT to lift the policy."),
    ["radio-unknown"] = new("蓝牙无线电尚未就绪。", "Bluetooth radio is not ready.", "等待数秒后重试；重启蓝牙服务或电脑。", "Wait a few seconds and retry; restart the Bluetooth service or the PC."),
    ["no-ble"] = new("适配器不支持 Bluetooth Low Energy (BLE)。", "Adapter does not support Bluetooth Low Energy (BLE).", "更换支持 BLE 的适配器（2015 年后多数笔记本自带）。经典蓝牙无法用于 Nearby。", "Use a BLE-capable adapter (most laptops after ~2015). Classic-only Bluetooth cannot run Nearby."),
    ["no-roles"] = new("适配器既不能 Host 也不能 Join BLE 会话。", "Adapter can neither host nor join BLE sessions.", "更新蓝牙驱动；部分廉价 USB 棒不支持 GATT 双角色，请换 Intel/Realtek 主流芯片。", "Update Bluetooth drivers; some cheap USB dongles lack dual GATT roles—use a mainstream Intel/Realtek adapter."),
    ["no-peripheral"] = new("适配器不能 Host（只能 Join）。", "Adapter cannot host (join-only).", "发起蓝牙会话需要 Peripheral 角色。更新驱动或换支持该角色的适配器；仍可加入别人的会话，也可用默认「先 Wi‑Fi」模式。", "Hosting needs the peripheral role. Update drivers or use an adapter that has it; you can still join someone else's session, and Wi‑Fi-first Nearby still works."),
    ["no-central"] = new("适配器不能 Join（只能 Host）。", "Adapter cannot join (host-only).", "加入蓝牙会话需要 Central 角色。更新驱动或更换适配器。", "Joining needs the central role. Update drivers or replace the adapter."),
    ["access-denied"] = new("Windows 拒绝访问蓝牙。", "Windows denied access to Bluetooth.", "用当前用户打开蓝牙设置一次并允许；不要用被策略锁定的账户。", "Open Bluetooth settings once as this user; avoid locked-down policy accounts."),
    ["probe-failed"] = new("探测蓝牙时出错。", "Bluetooth probe failed.", "重启电脑；更新 Windows 与蓝牙驱动；关闭再打开蓝牙。", "Reboot; update Windows and Bluetooth drivers; toggle Bluetooth off/on."),
  };

  private static void WriteInstructions(DiagnosticsMessage report, List<String> helpers) {
    // The counter advances only for printed problems, so skipped slugs leave no gaps in the
    // numbering. For example, two known problems are numbered 1 and 2, and a missing helper then
    // becomes item 3.
    var i = 1;
    foreach (var slug in report.Problems) {
      if (!Copy.TryGetValue(slug, out var copy)) continue;
      Console.WriteLine($"{i}. [{slug}] {copy.SummaryZh}");
      Console.WriteLine($"   EN: {copy.SummaryEn}");
      Console.WriteLine($"   → {copy.InstructionZh}");
      Console.WriteLine($"   → {copy.InstructionEn}");
      Console.WriteLine();
      i++;
    }
    if (helpers.Count == 0) {
      Console.WriteLine($"{i}. [helper-missing] 未找到 BravaVia 安装包中的 nearby-bluetooth-helper.exe。");
      Console.WriteLine($"   EN: Could not find nearby-bluetooth-helper.exe from a BravaVia install.");
      Console.WriteLine($"   → 请安装/重装 BravaVia for Windows（正式安装包会自带 helper）。仅复制主程序 exe 通常没有蓝牙组件。");
      Console.WriteLine($"   → Install/reinstall BravaVia for Windows (the full installer bundles the helper). Copying only the main EXE is not enough.");
      Console.WriteLine();
    }
    Console.WriteLine("通用说明 / General:");
    Console.WriteLine("  · 不需要安装 BravaVia 专用驱动；用主板/适配器官方蓝牙驱动即可。");
    Console.WriteLine("  · No BravaVia-specific driver — use the vendor Bluetooth driver.");
    Console.WriteLine("  · 虚拟机 (Parallels/VMware) 里蓝牙经常不完整，请用真机测试。");
    Console.WriteLine("  · VMs often lack full BLE roles — test on bare metal.");
    Console.WriteLine("  · 同一 Wi‑Fi 时可用默认 Nearby（先局域网），不必强开 Bluetooth Only。");
    Console.WriteLine("  · On the same Wi‑Fi, default Nearby (LAN first) works without Bluetooth Only.");
  }

  private static async Task OfferFixesAsync(DiagnosticsMessage report, Boolean autoFix, Boolean nonInteractive) {
    // Each problem slug is mapped to a fix action, and a null result means that problem has no
    // automatic fix. Distinct makes several problems that share one action run it once.
    var actions = report.Problems.Select(BluetoothDiagnostics.SuggestedFix)
      .Where(a => a != null)
      .Select(a => a!)
      .Distinct()
      .ToList();
    // Returning here means an interactive user never sees the menu when no problem suggested a
    // fix, even though the menu's actions do not depend on the suggestions.
    if (actions.Count == 0) {
      Console.WriteLine("没有可自动执行的修复项（多为硬件/驱动问题）。");
      Console.WriteLine("No automatic fixes available (likely hardware/driver).");
      return;
    }
    // Auto-fix runs only the suggested actions, in the order their problems appear in the report.
    if (autoFix) {
      foreach (var a in actions) await RunActionAsync(a);
      return;
    }
    if (nonInteractive) return;

    // The menu always lists the same five actions, whichever ones the report suggested.
    Console.WriteLine("可自动操作 / Auto actions:");
    Console.WriteLine("  [1] 尝试打开蓝牙电源 (Turn Bluetooth radio ON)");
    Console.WriteLine("  [2] 打开 Windows 蓝牙设置 (Open Bluetooth settings)");
    Console.WriteLine("  [3] 打开设备管理器 (Open Device Manager)");
    Console.WriteLine("  [4] 打开 Windows 更新 (Open Windows Update)");
    Console.WriteLine("  [5] 打开蓝牙疑难解答 (Open Bluetooth troubleshooter)");
    Console.WriteLine("  [6] 全部尝试 (Do all of the above)");
    Console.WriteLine("  [Enter] 跳过 (Skip)");
    Console.Write("选择 / Choice: ");
    // A null from ReadLine, such as when input is closed, becomes an empty string. That and any
    // input other than 1–6 falls through the switch and skips.
    var choice = (Console.ReadLine() ?? "").Trim();
    switch (choice) {
      case "1": await RunActionAsync("turn-on-bluetooth"); break;
      case "2": await RunActionAsync("open-bluetooth-settings"); break;
      case "3": await RunActionAsync("open-device-manager"); break;
      case "4": await RunActionAsync("open-windows-update"); break;
      case "5": await RunActionAsync("open-troubleshooter"); break;
      // Option 6 runs the actions in the menu order, so turning the radio on comes before the
      // settings windows open.
      case "6":
        await RunActionAsync("turn-on-bluetooth");
        await RunActionAsync("open-bluetooth-settings");
        await RunActionAsync("open-device-manager");
        await RunActionAsync("open-windows-update");
        await RunActionAsync("open-troubleshooter");
        break;
    }
  }

  private static async Task RunActionAsync(String action) {
    Console.WriteLine($"… {ActionLabel(action)}");
    var result = await BluetoothDiagnostics.ApplyFixAsync(action);
    // A failure with no message prints "unknown" instead of a blank.
    Console.WriteLine(result.Ok ? "  已执行 / done" : $"  操作失败 / failed: {result.Message ?? "unknown"}");
  }

  /// <summary>
  /// An unrecognized slug is printed as-is instead of a label.
  /// </summary>
  private static String ActionLabel(String action) => action switch {
    "turn-on-bluetooth" => "尝试打开蓝牙 / Turning Bluetooth on…",
    "open-bluetooth-settings" => "打开蓝牙设置 / Opening Bluetooth settings…",
    "open-device-manager" => "打开设备管理器 / Opening Device Manager…",
    "open-windows-update" => "打开 Windows 更新 / Opening Windows Update…",
    "open-troubleshooter" => "打开疑难解答 / Opening troubleshooter…",
    _ => action,
  };

  /// <summary>
  /// Returns full paths that exist, without duplicates and compared case-insensitively, in search
  /// order: first beside this executable, then in the top-level "*BravaVia*" folders under
  /// LocalAppData, Program Files and Program Files (x86).
  /// </summary>
  private static List<String> FindBravaViaHelpers() {
    var found = new List<String>();
    // Add makes the path full and skips it if it is blank, missing, or already listed under a
    // case-insensitive comparison. Any exception from a malformed path is ignored, so one bad
    // candidate cannot stop the search.
    void Add(String path) {
      if (String.IsNullOrWhiteSpace(path)) return;
      try {
        var full = Path.GetFullPath(path);
        if (File.Exists(full) && !found.Contains(full, StringComparer.OrdinalIgnoreCase)) found.Add(full);
      } catch { }
    }

    // This is the directory holding this tool's own assembly, so a helper shipped next to it is
    // listed first.
    var exeDir = AppContext.BaseDirectory;
    Add(Path.Combine(exeDir, "nearby-bluetooth-helper.exe"));
    Add(Path.Combine(exeDir, "resources", "nearby-bluetooth-helper.exe"));

    foreach (var root in new[] {
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    }) {
      // An empty or nonexistent special folder is skipped instead of searched.
      if (String.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
      try {
        // Only direct children whose names contain BravaVia are searched. An exception during
        // enumeration, such as access being denied, abandons the rest of that root but not the
        // other roots.
        foreach (var dir in Directory.EnumerateDirectories(root, "*BravaVia*", SearchOption.TopDirectoryOnly)) {
          // Within each install folder, the resources subfolder is checked before the folder
          // itself, which sets the order of the returned list.
          Add(Path.Combine(dir, "resources", "nearby-bluetooth-helper.exe"));
          Add(Path.Combine(dir, "nearby-bluetooth-helper.exe"));
        }
      } catch { }
    }
    return found;
  }

  private static void Pause() {
    Console.WriteLine();
    Console.WriteLine("按 Enter 退出 / Press Enter to exit…");
    // Exceptions from reading input are ignored so that exiting is never blocked.
    try { Console.ReadLine(); } catch { }
  }
}
