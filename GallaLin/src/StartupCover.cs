/*
 * Wraps user32 and dwmapi calls used during startup to message a separate cover window by handle,
 * to size a window to a StartupPlacement and to read a window's screen rectangle. Attach, Ready
 * and Failed first check Alive, so a zero or destroyed cover handle makes them no-ops.
 */
using System.Drawing;
using System.Runtime.InteropServices;
namespace GallaLin;
static class StartupCover
{
 [StructLayout(LayoutKind.Sequential)]struct NativeRect{public int L,T,R,B;}
 [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)]static extern bool GetWindowRect(IntPtr handle,out NativeRect rect);
 [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)]static extern bool IsWindow(IntPtr handle);
 [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)]static extern bool PostMessage(IntPtr handle,uint message,IntPtr wp,IntPtr lp);
 [DllImport("user32.dll")]static extern IntPtr SendMessageTimeout(IntPtr handle,uint message,IntPtr wp,IntPtr lp,uint flags,uint timeout,out IntPtr result);
 [DllImport("user32.dll")][return:MarshalAs(UnmanagedType.Bool)]static extern bool SetWindowPos(IntPtr hwnd,IntPtr after,int x,int y,int w,int h,uint flags);
 [DllImport("dwmapi.dll")]static extern int DwmFlush();
 internal static bool Alive(IntPtr handle)=>handle!=IntPtr.Zero&&IsWindow(handle);
 /// <summary>
 /// SendMessageTimeout waits at most 500 ms, so a hung cover cannot stall the caller indefinitely.
 /// </summary>
 internal static void Attach(IntPtr cover,IntPtr content){if(!Alive(cover))return;SendMessageTimeout(cover,0x8041,content,IntPtr.Zero,2,500,out _);}
 /// <summary>
 /// DwmFlush waits for pending composition before the cover is notified. PostMessage then returns
 /// without waiting for it.
 /// </summary>
 internal static void Ready(IntPtr cover,IntPtr content){if(Alive(cover)){DwmFlush();PostMessage(cover,0x8042,content,IntPtr.Zero);}}
 /// <summary>
 /// This passes the current process ID as wParam.
 /// </summary>
 internal static void Failed(IntPtr cover){if(Alive(cover))SendMessageTimeout(cover,0x8043,new IntPtr(Environment.ProcessId),IntPtr.Zero,2,500,out _);}
 internal static void Place(IntPtr handle,StartupPlacement placement)
 {var b=placement.Bounds;SetWindowPos(handle,IntPtr.Zero,b.X,b.Y,b.Width,b.Height,0x0004|0x0010);}
 internal static Rectangle Bounds(IntPtr handle){GetWindowRect(handle,out var r);return Rectangle.FromLTRB(r.L,r.T,r.R,r.B);}
}
