/*
 * Logs a fixed debug message when Test is called.
 */
using UnityEngine;

public class UIIngameManager : MonoBehaviour 
{
    public void Test()
    {
        Debug.Log("TEST YO");
    }
}
