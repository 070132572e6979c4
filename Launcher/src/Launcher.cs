/// <summary>
/// Starts SahOnline.exe from the launcher's own folder, with that folder as the working directory,
/// then exits without waiting for it.
/// </summary>
internal static class Launcher {
  /// <summary>
  /// Main takes no arguments and sets no Arguments, so anything passed to the launcher is not
  /// forwarded to the started process.
  /// </summary>
  private static void Main() {
    // 1. 只取exe所在目录
    string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    
    // 2. 固定exe名称
    var psi = new System.Diagnostics.ProcessStartInfo {
      FileName = System.IO.Path.Combine(dir, "SahOnline.exe"),
      UseShellExecute = false,
      WorkingDirectory = dir  // 保持工作目录同级
    };
    
    // 3. 启动主程序并立即返回
    System.Diagnostics.Process.Start(psi);
  }
}
