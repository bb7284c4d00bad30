// Stand-in for the game's environment manager: the day count and time of day from the world clock, and the
// current weather environment.
using System.Collections.Generic;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "Clear";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public double m_totalSeconds;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup() };
    public EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
        m_currentEnv = m_environments[0];
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void Update() => m_totalSeconds += Time.deltaTime;

    public int GetDay() => (int)(m_totalSeconds / m_dayLengthSec);
    public float GetDayFraction() => (float)(m_totalSeconds % m_dayLengthSec / m_dayLengthSec);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}
