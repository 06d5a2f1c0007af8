// Stand-in for the game's own components that the plug-in and the start read: a buildable piece
// and the container that a chest is.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name;
}

public class Container : MonoBehaviour
{
    public int m_height;
}
