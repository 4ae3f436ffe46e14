/*
 * A server-list button. SetHostData stores a master-server host entry and shows its game name; a
 * click switches to multiplayer, connects to that host and loads the game scene.
 */
using UnityEngine;
using UnityEngine.UI;
using BombermanRift.Util;

public class JoinButtonController : MonoBehaviour 
{
    private HostData myHostData;

    public Button Self;

    public void SetHostData(HostData hostData)
    {
        myHostData = hostData;
        GetComponentInChildren<Text>().text = hostData.gameName;
    }

    public void JoinServer()
    {
        Options.Match.SinglePlayer = false;

        Network.Connect(myHostData);
        Application.LoadLevel("game");
    }

    void Start()
    {
        Self.onClick.AddListener(() =>
        {
            JoinServer();
        });
    }
}
