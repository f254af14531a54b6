/*
 * Declares an empty Unity component that has no fields or methods.
 */
using UnityEngine;

public class SteamMng : MonoBehaviour
{

}
