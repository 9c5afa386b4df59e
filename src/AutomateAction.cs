/*
 * Internal enum of three automation modes; None is zero, the field default.
 */
namespace SetVistaPermissions
{
    internal enum AutomateAction
    {
        None,
        Default,
        FromFile
    }
}
