namespace Helpers;

/// <summary>Lets a long operation ask its caller whether to go on; Check throws to cancel.</summary>
public interface ICancellationCheck
{
    void Check();
}
