/*
 * Test controller that registers itself in Awake through SetInfo, as a Player-type entry named
 * TestPlayer with 0 and true.
 */
using UnityEngine;
using BombermanRift;
using BombermanRift.Player;
using BombermanRift.Util;

namespace BombermanRift.IntegrationTests
{
    public class TestPlayerController : AbstractPlayerController
    {
        private void Awake()
        {
            SetInfo(new PlayerInfo("TestPlayer", 0, PlayerType.Player), true);
        }
    }
}
