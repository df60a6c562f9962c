/*
 * Starts the program by passing a new MandiraLotSektoru and the arguments to Baslat.Calistir; its
 * result becomes the exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace MandiraLot;

public static class Giris
{
    /// <summary>
    /// Runs the main thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) =>
        Baslat.Calistir(new MandiraLotSektoru(), args);
}
