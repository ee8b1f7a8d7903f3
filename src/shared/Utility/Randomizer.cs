namespace Shared.Utility;

public static class Randomizer
{
    /// <summary>Shuffles the list in place (Fisher-Yates).</summary>
    public static void Randomize<T>(IList<T> list)
    {
        if (list == null) return;

        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = Random.Shared.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
