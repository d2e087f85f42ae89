// Does the native host's part: shows one alert a thread and prints each answer. The alerts start a
// second apart, not half a second: under Mono the first alert takes about 0.9 s to appear, and
// libgdiplus crashed when a second alert was built while the first was still being drawn.
// Usage: Example.exe stack|nostack SECONDS PATH SIGNATURE [SECONDS PATH SIGNATURE ...]
using System;
using System.Collections.Generic;
using System.Threading;
using SharpForms;

static class Program {
  static int Main(string[] args) {
    if (args.Length < 4 || (args.Length - 1) % 3 != 0 || (args[0] != "stack" && args[0] != "nostack")) {
      Console.Error.WriteLine("usage: Example.exe stack|nostack SECONDS PATH SIGNATURE [SECONDS PATH SIGNATURE ...]");
      return 2;
    }
    bool stack = args[0] == "stack";
    var threads = new List<Thread>();
    for (int i = 1; i < args.Length; i += 3) {
      int seconds = int.Parse(args[i]);
      string path = args[i + 1], signature = args[i + 2];
      var thread = new Thread(() => {
        var output = new LaunchFormOutput();
        int ret = Exports.ShowLaunchForm(ref output, stack, seconds, path, signature,
            "Program launch", "Program details", "A program wants to start.",
            "Application:", "Signed by:", "Folder:", "Apply to", "This application", "This company",
            "Take action", "Always", "Until reboot", "Allow", "Block");
        Console.WriteLine("{0} ret={1} DialogResult={2} ClickedButtonText={3} IsApplySignature={4} IsApplyAlways={5} ExceptionMessage={6}",
            path, ret, output.DialogResult, output.ClickedButtonText, output.IsApplySignature,
            output.IsApplyAlways, output.ExceptionMessage);
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      threads.Add(thread);
      Thread.Sleep(1000);
    }
    threads.ForEach(t => t.Join());
    return 0;
  }
}
