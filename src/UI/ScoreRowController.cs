/*
 * Fills one scoreboard row with a player's name, tinted by that player's ColorIndex in
 * Options.Local.FancyColors, and the score as text.
 */
using BombermanRift.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BombermanRift.UI
{
    public class ScoreRowController : MonoBehaviour
    {
        public Text TextName;
        public Text TextScore;

        public void SetDetails(PlayerInfo player, int score)
        {
            TextName.text = player.Name;
            TextName.color = Options.Local.FancyColors[player.ColorIndex];
            TextScore.text = score.ToString();
        }
    }
}
