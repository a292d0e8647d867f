/// <summary>
/// Declares the three calls a state answers to: Enter, Update and Exit.
/// </summary>
public interface IState
{
    void Enter();

    void Update();

    void Exit();
}
