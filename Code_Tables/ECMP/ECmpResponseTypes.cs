/*
 * Declares a common read-only signed status shared by ECMP response types.
 */
namespace Code_Tables.ECMP
{
    public interface IECmpGenericResponse
    {
        sbyte Status { get; }
    }
}
