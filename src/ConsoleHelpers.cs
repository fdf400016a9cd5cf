/*
 * Console helpers for progress output: a do-nothing progress callback, plus line and screen
 * clearing that skips cursor moves and screen clears when output is redirected.
 */
using System;

namespace RALROVO.ValvaFen.CmdTool
{
    public static class ConsoleHelpers
    {
        public static void PrintNothing(int progress)
        {

        }

        public static void ClearLine(int top)
        {
            if (!Console.IsOutputRedirected)
            {
                Console.SetCursorPosition(0, top);
            }

            // Blanks the line with spaces as wide as the buffer; this still runs when output is
            // redirected, so a blank line is written there.
            Console.Write("".PadRight(Console.BufferWidth));

            if (!Console.IsOutputRedirected)
            {
                Console.SetCursorPosition(0, top);
            }
        }

        public static void Clear()
        {
            if (!Console.IsOutputRedirected)
            {
                Console.Clear();
            }
        }
    }
}
