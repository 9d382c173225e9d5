/*
 * Declares the response contract for ECMP exchanges, exposing a signed status value.
 */
using System.IO.Ports;

namespace RatingTableUpdater.ECMP
{
    #region ECMP interface classes

    public interface IECmpGenericResponse
    {
        sbyte Status { get; }
    }

    #endregion
}
