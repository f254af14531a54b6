using System;

/// <summary>
/// The daily box of a mode: fights done out of the fights needed, open once earned, and the
/// seconds until the next one.
/// </summary>
public class DailyBox : ServerObject {
	private bool isOpen;
	private int nbFights;
	private int totalFights;
	private long nextIn;

	public bool IsOpen { get { return isOpen; } }
	public int NbFights { get { return nbFights; } }
	public int TotalFights { get { return totalFights; } }
	public long NextIn { get { return nextIn; } }

	public DailyBox(Data data) {
		SetData(data);
	}
}
