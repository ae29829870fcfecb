// Stand-in for the game's environment manager: the day fraction follows the world's clock.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public int GetDay() => m_debugTimeOfDay ? 0 : (int)(Time.time / m_dayLengthSec);

    public float m_temperature = 15f;

    public static bool IsCold() => instance != null && instance.m_temperature < 5f;
    public static bool IsFreezing() => instance != null && instance.m_temperature < -5f;

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        // Time.time is used here, while the game reads the world's network clock, which carries on
        // across sessions.
        double t = Time.time;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }
}
