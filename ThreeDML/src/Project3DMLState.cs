namespace ThreeDML;

/// <summary>
/// Project3DML State, used to determine project information validity.
/// </summary>
public enum Project3DMLState
{
    /// <summary>
    /// Indicates that the project is not yet complete and will not be ready until the state is changed to ready.
    /// </summary>
    Created = 1,

    /// <summary>
    /// Indicates that the project is ready to project handling
    /// </summary>
    Ready = 0xffff
}
