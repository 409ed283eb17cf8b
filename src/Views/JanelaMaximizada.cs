/*
 * A window with WindowStyle None covers the taskbar when maximized. Corrigir keeps such a window
 * inside the work area of its monitor by answering WM_GETMINMAXINFO with that area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace KitConverter.Views;

public static class JanelaMaximizada
{
    private const int WmGetMinMaxInfo = 0x0024, MonitorDefaultToNearest = 2;

    public static void Corrigir(Window janela) =>
        janela.SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(janela).Handle)?.AddHook(Gancho);

    private static IntPtr Gancho(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool tratado)
    {
        if (msg != WmGetMinMaxInfo) return IntPtr.Zero;
        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        var info = new MonitorInfo { Tamanho = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
        var mmi = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        // The maximized position is relative to the monitor, its size that of the work area.
        mmi.PosicaoMax = new Ponto { X = info.Trabalho.Esq - info.Monitor.Esq, Y = info.Trabalho.Topo - info.Monitor.Topo };
        mmi.TamanhoMax = new Ponto { X = info.Trabalho.Dir - info.Trabalho.Esq, Y = info.Trabalho.Baixo - info.Trabalho.Topo };
        Marshal.StructureToPtr(mmi, lParam, false);
        tratado = true;
        return IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Ponto { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Retangulo { public int Esq, Topo, Dir, Baixo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo { public Ponto Reservado, TamanhoMax, PosicaoMax, RastroMin, RastroMax; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Tamanho; public Retangulo Monitor, Trabalho; public int Flags; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
