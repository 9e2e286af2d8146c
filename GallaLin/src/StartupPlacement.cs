/*
 * Works out a window's startup bounds in screen pixels, plus the monitor scale used, and
 * round-trips that pair as comma-separated text. Read loads saved logical-unit position and size,
 * picks a monitor, scales to its pixels and clamps into its working area, with ScreenScale giving
 * each monitor's scale from its DPI.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GallaLin;

internal readonly record struct StartupPlacement( Rectangle Bounds, double Scale )
{
    [DllImport( "user32.dll" )]
    static extern nint MonitorFromPoint( NativePoint point, uint flags );

    [DllImport( "shcore.dll" )]
    static extern int GetDpiForMonitor( nint monitor, int type, out uint x, out uint y );

    /// <summary>
    /// Invariant culture keeps the scale's decimal separator from becoming a field-splitting comma.
    /// </summary>
    internal string Serialize()
    {
        return string.Join( ",", Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height,
            Scale.ToString( System.Globalization.CultureInfo.InvariantCulture ) );
    }

    internal static StartupPlacement? Parse( string value )
    {
        var items = value.Split( ',' );
        // Any wrong field count, unparsable number, non-positive size or scale outside 0.5 to 8
        // gives null; the negated comparisons also reject a NaN scale.
        if( items.Length != 5 ||
            !int.TryParse( items[0], out var x ) ||
            !int.TryParse( items[1], out var y ) ||
            !int.TryParse( items[2], out var width ) ||
            !int.TryParse( items[3], out var height ) ||
            !double.TryParse( items[4], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var scale ) ||
            width <= 0 || height <= 0 || !( scale >= 0.5 ) || !( scale <= 8 ) )
            return null;
        return new StartupPlacement( new Rectangle( x, y, width, height ), scale );
    }

    internal static StartupPlacement Read( Store store )
    {
        // Window keys are the current format; the per-section keys are the fallback for older settings.
        var legacy = store.Setting( "section", "" ) == "notes" ? "notes." : "tasks.";
        // Tries window.<name>, using the legacy key's value as its default, and returns fallback
        // unless the result parses to a finite number.
        double Value( string name, double fallback ) =>
            double.TryParse( store.Setting( "window." + name, store.Setting( legacy + name, "" ) ),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value ) &&
                double.IsFinite( value ) ? value : fallback;
        // NaN means no saved position; the window is then centred.
        var x = Value( "x", double.NaN );
        var y = Value( "y", double.NaN );
        var width = Value( "w", 1100 );
        var height = Value( "h", 740 );
        // The saved monitor name wins; otherwise the monitor holding the saved position, then the primary one.
        var screens = Screen.AllScreens.Select( screen => (screen, scale: ScreenScale( screen ))).ToArray();
        var name = store.Setting( "window.monitor", "" );
        var matched = screens.FirstOrDefault( s => s.screen.DeviceName == name );
        var portable = matched.screen != null;
        // Saved x and y are logical units, so each working area is divided by its scale first; at
        // 1.5, a 2880-pixel-wide area spans 1920.
        if( !portable )
            matched = screens.FirstOrDefault( s => double.IsFinite( x ) && double.IsFinite( y ) &&
                new RectangleF( ( float )( s.screen.WorkingArea.X / s.scale ), ( float )( s.screen.WorkingArea.Y / s.scale ),
                    ( float )( s.screen.WorkingArea.Width / s.scale ), ( float )( s.screen.WorkingArea.Height / s.scale ) ).Contains( ( float )x, ( float )y ) );
        if( matched.screen == null )
            matched = screens.FirstOrDefault( s => s.screen.Primary );
        if( matched.screen == null )
            matched = screens[0];
        var work = matched.screen.WorkingArea;
        var scale = matched.scale;
        var offsetX = Value( "offset.x", double.NaN );
        var offsetY = Value( "offset.y", double.NaN );
        if( portable && double.IsFinite( offsetX ) && double.IsFinite( offsetY ) )
        {
            // Offsets pin the window relative to the named monitor wherever it now sits; left 1920
            // at scale 1.5 plus offset 40 gives x 1320.
            x = work.Left / scale + offsetX;
            y = work.Top / scale + offsetY;
        }
        // Math.Min keeps the 720 by 560 logical minimum from exceeding the working area, as
        // Math.Clamp needs min ≤ max; 1100 wide at 1.25 gives 1375 pixels.
        var w = ( int )Math.Round( Math.Clamp( width * scale, Math.Min( 720 * scale, work.Width ), work.Width ));
        var h = ( int )Math.Round( Math.Clamp( height * scale, Math.Min( 560 * scale, work.Height ), work.Height ));
        var left = double.IsFinite( x ) ?
            ( int )Math.Round( Math.Clamp( x * scale, work.Left, work.Right - w ) ) : work.Left + ( work.Width - w ) / 2;
        var top = double.IsFinite( y ) ?
            ( int )Math.Round( Math.Clamp( y * scale, work.Top, work.Bottom - h ) ) : work.Top + ( work.Height - h ) / 2;
        return new StartupPlacement( new Rectangle( left, top, w, h ), scale );
    }

    static double ScreenScale( Screen screen )
    {
        var point = new NativePoint { X = screen.Bounds.Left + screen.Bounds.Width / 2,
            Y = screen.Bounds.Top + screen.Bounds.Height / 2 };
        // MonitorFromPoint flag 2 picks the nearest monitor; 96 DPI is scale 1, so 144 gives 1.5,
        // and a failed call gives 1.
        return GetDpiForMonitor( MonitorFromPoint( point, 2 ), 0, out var x, out _ ) == 0 && x > 0 ?
            x / 96.0 : 1;
    }

    [StructLayout( LayoutKind.Sequential )]
    struct NativePoint
    {
        public int X, Y;
    }
}
