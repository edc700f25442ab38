namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Carries only a message, with no inner exception.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
