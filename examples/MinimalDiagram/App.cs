using System;
using System.Windows;

namespace MinimalDiagram;

/// <summary>
/// Starts the application with one window.
/// </summary>
public static class App {
  [STAThread]
  public static void Main() {
    new Application().Run(new MainWindow());
  }
}
