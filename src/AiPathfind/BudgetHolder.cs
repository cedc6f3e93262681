using System.Diagnostics;

// time budget (microseconds) for one frame's work, counted from creation
public class BudgetHolder
{
	private readonly Stopwatch m_Stopwatch;
	private readonly long m_BudgetTicks;

	public BudgetHolder(int microseconds)
	{
		// Multiply before dividing to keep precision; Frequency is long, so the product is long.
		// For example, 10000 µs at 10 MHz gives 100000 ticks.
		m_BudgetTicks = microseconds * Stopwatch.Frequency / 1000000;
		m_Stopwatch = Stopwatch.StartNew();
	}

	public bool Expired()
	{
		return m_Stopwatch.ElapsedTicks >= m_BudgetTicks;
	}
}
