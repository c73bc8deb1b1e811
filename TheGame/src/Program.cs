/*
 * Runs the game on an STA thread and disposes it when Run returns.
 */
using System;

namespace TheGame
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using var game = new Game1();
            game.Run();
        }
    }
}
