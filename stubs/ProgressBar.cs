// Stand-in for the Progress Bar UI asset: BarValue, 0..100, is what the bar shows.
using UnityEngine;

public class ProgressBar : MonoBehaviour
{
    public float BarValue;
}
