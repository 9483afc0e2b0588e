/*
 * Single shared accessor for the runtime base directory, AppContext.BaseDirectory.
 */
using System;

namespace DrariLor.Core;

/// <summary>程序所在目录（资源、Games/ 等相对它定位）。</summary>
public static class AppDirHelper
{
    public static string AppDir => AppContext.BaseDirectory;
}
