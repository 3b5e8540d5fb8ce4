// Stand-in for the game's state machine: the named states a session passes through and the manager
// whose DoChangeState moves between them; the menu reacts to each change (result pages show).
using System.Runtime.CompilerServices;

public enum eGameStateName
{
    NoLobby,
    Lobby,
    Generating,
    InLevel,
    ExpeditionSuccess,
    ExpeditionFail,
}

public static class GameStateManager
{
    private static eGameStateName s_current = eGameStateName.NoLobby;

    public static eGameStateName CurrentStateName => s_current;

    public static void ChangeState(eGameStateName nextState)
    {
        if (nextState == s_current) return;
        DoChangeState(nextState);
    }

    /// <summary>Moves to the next state, then lets the menu show or hide the pages that belong to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DoChangeState(eGameStateName nextState)
    {
        s_current = nextState;
        GuiManager.Current?.OnGameStateChanged(nextState);
    }
}
