// Stand-in for the game server (not the real server): the wear slots of a pair suit, the merchant's remodel answer and the random options of a crafted piece.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public sealed partial class Server
    {
        /// <summary>The merchant's talk answer that opens the remodel machine (REMODEL_OPEN: int npc gaea id).</summary>
        private const int RemodelTalkNid = 5;

        /// <summary>The random option types the client's word table names (ITEM_RANDOM_OPTION 1-4): attack, defence, hit and avoid rate.</summary>
        private const int OptionTypes = 4;

        /// <summary>The wear slots a suit may go to: a pair suit (21, rings) has two, 17 and 18; any other its own.</summary>
        private static int[] WearSlotsOf(int suit) => suit == 21 ? new[] { 17, 18 } : new[] { suit };

        /// <summary>One to three random options of distinct named types, each of value 1-20.</summary>
        private static List<(byte Type, short Value)> RollOptions() =>
            Enumerable.Range(1, OptionTypes).OrderBy(_ => Random.Shared.Next()).Take(Random.Shared.Next(1, 4))
                .Select(type => ((byte)type, (short)Random.Shared.Next(1, 21))).ToList();

        /// <summary>Puts random options on the piece just put into the bag by a recipe that makes it with random options.</summary>
        private static void RollOptionsOfNewest(Character c, int mid, int sid)
        {
            Item made = c.Items.LastOrDefault();
            if (made == null || made.Mid != mid || made.Sid != sid || made.Options.Count > 0) return;
            made.Options = RollOptions().Select(o => new ItemOptionRoll { Type = o.Type, Value = o.Value }).ToList();
        }
    }
}
