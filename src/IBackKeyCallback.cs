namespace QzDroid
{
	public interface IBackKeyCallback
	{
		/// <summary>
		/// Returns true when the back key has been handled
		/// </summary>
		bool OnBackKeyPressed();
	}
}
