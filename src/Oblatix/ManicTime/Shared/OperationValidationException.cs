namespace Oblatix.ManicTime.Shared;

/// <summary>
/// An operation that cannot be carried out as asked.
/// </summary>
public class OperationValidationException : Exception
{
    public OperationValidationException(string message) : base(message)
    {
    }
}
