/*
 * Names the five modes in which the program can be launched.
 */
namespace Sparresan.ScreenSaver;

internal enum LaunchMode { Settings, Saver, Preview, Test, Verify }
