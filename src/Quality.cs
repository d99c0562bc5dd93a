namespace QzDroid
{
	/// <summary>
	/// Fix quality values of the NMEA GGA sentence
	/// </summary>
	public enum Quality
	{
		NoFix = 0,
		Autonomous = 1,
		Differential = 2,
		Pps = 3,
		RtkFixed = 4,
		RtkFloat = 5,
		Estimated = 6,
		Manual = 7,
		Simulation = 8,
	}
}
