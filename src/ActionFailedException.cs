using System;

namespace SetVistaPermissions
{
/// <summary>
/// Thrown when one step of setting permissions fails; the reason tells a known failure from an
/// unexpected exception.
/// </summary>
public class ActionFailedException : Exception
{
    public enum Reason
    {
        Failure,
        UnhandledException
    }

    private Reason m_reason;

    public ActionFailedException(Reason reason, string message, Exception innerException)
        : base(message, innerException)
    {
        m_reason = reason;
    }

    public Reason FailureReason { get { return m_reason; } }
}
}
