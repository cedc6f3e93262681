/*
 * Formats speeds, race times, prices and experience for display. The metric or imperial choice is
 * read from the UserStatus given to CreateInstance, which stores and toggles it.
 */
using UnityEngine;

// Singleton.
public class RegionSettings
{
    /// <summary>
    /// Both factors convert from meters per second, so the reverse conversions below divide by the
    /// same factor.
    /// </summary>
    private const float c_MetersPerSecondToMph = 2.2369363f;
    private const float c_MetersPerSecondToKmh = 3.6f;

	private static RegionSettings s_Instance;

	private UserStatus m_UserStatus;

	private RegionSettings()
	{
	}

	private RegionSettings(UserStatus userStatus)
	{
		m_UserStatus = userStatus;
	}

	public static void CreateInstance(UserStatus userStatus)
    {
        s_Instance = new RegionSettings(userStatus);
    }

    public static void DestroyInstance()
    {
        s_Instance = null;
    }

    public static RegionSettings GetInstance()
    {
        return s_Instance;
    }

    /// <summary>
    /// Only an English system language gives imperial units; every other language yields metric.
    /// </summary>
    public static bool IsDeviceInCountryWithMetricUnits()
    {
        bool metricSystem = true;
        switch(Application.systemLanguage)
        {
            case SystemLanguage.English:
                metricSystem = false;
                break;
            default:
                break;
        }
        return metricSystem;
    }

	public void SwitchMetricImperialUnits()
	{
        m_UserStatus.SwitchMetricImperialUnits();		
	}

	public bool IsMetricUnits()
	{
		return m_UserStatus.IsMetricUnits();
	}

	public string GetSpeedUnitsName()
	{
        return IsMetricUnits() ? "km/h" : "mph";
	}

	public float ConvertMeterPerSecondToSpeedUnits(float metersPerSecond)
	{
        // Example: 10 m/s shows as 36 km/h, or about 22.37 mph.
        return IsMetricUnits() ? c_MetersPerSecondToKmh * metersPerSecond : metersPerSecond * c_MetersPerSecondToMph;
	}	

    public static float ConvertMphToMetersPerSecond(float mph)
    {        
        return mph / c_MetersPerSecondToMph;
    }

    public static float ConvertKmhToMetersPerSecond(float kmh)
    {
        return kmh / c_MetersPerSecondToKmh;
    }

    public string ConvertRaceTimeToString(float timeSeconds, string minutesFormat = "0", string secondsFormat = "00.000")
    {
        // Example: 75.5 seconds gives wholeSeconds 75, minutes 1 and a remainder of 15.5, which
        // formats as "1:15.500" with the default formats.
        int wholeSeconds = (int)timeSeconds;
        int minutes = wholeSeconds / 60;
        timeSeconds -= 60.0f * minutes;
        return minutes.ToString(minutesFormat) + ":" + timeSeconds.ToString(secondsFormat);
    }

    public string ConvertToIngamePriceString(int price)
    {
        return "¢" + price;
    }

    public string ConvertToExpString(int exp)
    {
        return "Exp" + exp;
    }
}
