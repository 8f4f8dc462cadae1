// Stand-in for the GenesisCompat bridge (SolvaRio.GenesisCompat.BridgeBootstrap). No file of this
// project says what the bridge does, so this only shows that it was reached.
using System;

namespace SolvaRio.GenesisCompat
{
    public static class BridgeBootstrap
    {
        public static void Finish()
        {
            AppDomain.CurrentDomain.SetData("SolvaRio.GenesisCompat.Reached", true);
            Console.WriteLine("GenesisCompat bridge: Finish reached");
        }
    }
}
