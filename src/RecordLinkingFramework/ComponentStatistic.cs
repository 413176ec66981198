using System;

namespace RecordLinkingFramework
{
	/// <summary>
	/// Class to pass back a updated component statistics from the option setting in the component manager
	/// </summary>
	public class ComponentStatistic
	{
		public String Name;
		public int	Count;
		public int	AverageTime;
		public double TotalTime;

		public ComponentStatistic(String name, int count, double totalTime)
		{
			this.Name = name;
			this.Count = count;
			this.TotalTime = totalTime;
			if (totalTime != 0)
			{
				this.AverageTime = (int)(totalTime / count);
			}
		}
	}
}
