/*
 * Stand-in for the game's own managers (Assembly-CSharp): the singletons and fields the plug-in
 * reads, set by the host as the game would have them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each manager stores itself as its static instance in Awake, and SemiFunc reads those instances:
/// with no MenuManager, NoExternalTextInputActive returns true.
/// </summary>
public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main
    }

    public static GameDirector instance;
    public Camera MainCamera;
    public gameState currentState = gameState.Main;
    public bool DisableInput;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public class Level : ScriptableObject
{
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu;

    private void Awake() => instance = this;
}

public enum MenuPageIndex
{
    Main,
    Escape
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public readonly List<MenuPageIndex> openPages = new List<MenuPageIndex>();
    public bool textInputActive;

    private void Awake() => instance = this;

    public bool PageCheck(MenuPageIndex page) => openPages.Contains(page);
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    public float cameraAnimation = 1f;

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public static bool NoExternalTextInputActive() => !MenuManager.instance || !MenuManager.instance.textInputActive;

    public static bool MenuLevel() => RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player");
}
