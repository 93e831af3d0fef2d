// Stand-in for the NativeUI on-screen message library: nothing is drawn, each message is written
// as one line to standard output.
using System;

namespace NativeUI
{
    public enum HudColor { HUD_COLOUR_RED, HUD_COLOUR_BLACK, HUD_COLOUR_REDDARK }

    public static class BigMessageThread
    {
        public static BigMessageHandler MessageInstance { get; } = new BigMessageHandler();
    }

    public class BigMessageHandler
    {
        public void ShowColoredShard(string msg, string desc, HudColor textColor, HudColor bgColor, int time) => Console.WriteLine("[shard] " + msg + " / " + desc);
    }
}
