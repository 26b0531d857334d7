/*
 * Times a named span with a Stopwatch that starts at construction and logs the elapsed
 * milliseconds; Print logs only when above is 0 or has been reached.
 */
using System.Diagnostics;

public class Benchmark
{
    string name;
    Stopwatch sw = new Stopwatch();

    public Benchmark(string name)
    {
        this.name = name;
        sw.Start();
    }


    public void Done()
    {
        sw.Stop();
    }


    public void Print(long above = 0)
    {
        long ms = sw.ElapsedMilliseconds;
        if (above == 0 || ms >= above)
        {
            UnityEngine.Debug.Log("Benchmark " + name + " = " + ms + " ms");
        }
    }
}
