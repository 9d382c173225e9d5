namespace STM32Programmer
{
	/// <summary>
	/// What COM_is_Open returns for an open port
	/// </summary>
	public enum STATE_CODE
	{
		HW_NOERROR = 1
	}

	/// <summary>
	/// Results of the programming steps that are not STBLLIB codes
	/// </summary>
	public enum ProgStates
	{
		/// <summary>
		/// Returned on cancellation or a failed re-verify; callers treat it as a non-zero failure.
		/// </summary>
		PROG_CANCEL = 1,
		PROG_DOWNLOAD = 2
	}
}
