/*
 * Measures named code sections per thread with stopwatches and logs the results through Unity's
 * Debug.Log. Each thread gets its own ThreadedProfile, found by its Thread object in the profiles
 * dictionary and guarded by locking that dictionary. Push starts a named sample and pauses the
 * self timer of the enclosing one; Pop stops it and resumes the parent, so Push and Pop calls must
 * nest. Flush reads copies of every thread's samples, logs them sorted by self time, and
 * optionally calls Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using THREAD = System.Threading;
using D = System.Diagnostics;


public static class SimpleProfile
{
    /// <summary>
    /// One named section. Its data adds up over every call until Reset.
    /// </summary>
    class ProfileSample
    {
        public string name;
        public int calls;
        public D.Stopwatch swTotal;
        /// <summary>
        /// Paused while a nested sample runs, so it counts only time spent directly in this
        /// section. For example, 10 ms inside outer with 4 ms in a nested inner gives outer a self
        /// time of 6 ms and a total time of 10 ms.
        /// </summary>
        public D.Stopwatch swSelf;

        public ProfileSample(string name)
        {
            this.name = name;
            this.swTotal = new D.Stopwatch();
            this.swSelf = new D.Stopwatch();
            this.calls = 0;
        }

        public void Reset()
        {
            calls = 0;
            Stop();
            swTotal.Reset();
            swSelf.Reset();
        }

        public void Start()
        {
            swTotal.Start();
            swSelf.Start();
        }

        public void Stop()
        {
            swTotal.Stop();
            swSelf.Stop();
        }

        public void Pause()
        {
            swSelf.Stop();
        }

        public void Continue()
        {
            swSelf.Start();
        }

        /// <summary>
        /// Both times are in seconds.
        /// </summary>
        public float SelfTime { get { return (float)swSelf.Elapsed.TotalSeconds; } }
        public float TotalTime { get { return (float)swTotal.Elapsed.TotalSeconds; } }
    }

    class ThreadedProfile
    {
        public string identifier;
        /// <summary>
        /// Open samples from outermost to innermost. Index 0 is an unnamed root that Pop never
        /// removes.
        /// </summary>
        public List<ProfileSample> stack = new List<ProfileSample>(100);
        /// <summary>
        /// One sample per distinct name, reused by every Push of that name.
        /// </summary>
        public Dictionary<string, ProfileSample> samples = new  Dictionary<string, ProfileSample>(5000);
        static ProfileSample dummy = new ProfileSample("dummy");
        public ProfileSample currentSample = dummy;

        /// <summary>
        /// The root sample is created directly rather than through GetSample, so it is never stored
        /// in samples and never appears in Flush output.
        /// </summary>
        public ThreadedProfile(string identifier = "")
        {
            this.identifier = identifier;
            this.currentSample = new ProfileSample(string.Empty);
            this.stack.Add(currentSample);
        }

        public ProfileSample GetSample(string name)
        {
            ProfileSample sample = null;
            if(!samples.TryGetValue(name, out sample))
            {
                sample = new ProfileSample(name);
                samples.Add(name, sample);
            }
            return sample;
        }

        /// <summary>
        /// Counts the call and starts both timers. A name already on the stack reuses the same
        /// sample object.
        /// </summary>
        public void Push(string name)
        {
            if(stack.Count==0) return;
            currentSample.Pause();
            ProfileSample sample = GetSample(name);
            stack.Add(sample);
            currentSample = sample;
            sample.calls++;
            sample.Start();
        }

        /// <summary>
        /// If the name does not match the innermost sample, the stack is logged as an error, but
        /// the innermost sample is still popped.
        /// </summary>
        public void Pop(string name = null)
        {
            // With only the root left, there is nothing to pop, so an extra Pop does nothing.
            if(stack.Count<=1) return;
            currentSample.Stop();
            if(name!=null && currentSample.name != name)
            {
                Debug.LogError("SimpleProfile: Popping invalid sample '" + name + "'");
                string stackStr = string.Empty;
                for(int i=0; i<stack.Count; i++)
                {
                    if(i>0) stackStr += " -> ";
                    stackStr += stack[i].name;
                }
                Debug.LogError("STACK: " + stackStr);
            }

            stack.RemoveAt(stack.Count-1);
            // The parent's self timer starts again, picking up the time it lost while paused in
            // Push.
            currentSample = stack[stack.Count-1];
            currentSample.Continue();
        }

    }

    /// <summary>
    /// Holds no state, so one instance per thread can be handed out again and again. Start pushes
    /// and Dispose pops, so `using (GetAutoProfile().Start("x"))` profiles the block.
    /// </summary>
    public class DisposableAutoProfile : IDisposable
    {
        public DisposableAutoProfile()
        {
        }

        public DisposableAutoProfile Start(string name )
        {
            if(AutoProfileEnabled) SimpleProfile.Push(name);
            return this;
        }

        public void Dispose()
        {
            // Pops without a name, so no mismatch check takes place.
            if(AutoProfileEnabled) SimpleProfile.Pop();
        }
    }

    static DisposableAutoProfile dummyDisposable = new DisposableAutoProfile();
    static Dictionary<THREAD.Thread, DisposableAutoProfile> autoProfiles = new Dictionary<THREAD.Thread, DisposableAutoProfile>();

    /// <summary>
    /// While disabled, this returns one shared instance whose Start and Dispose do nothing.
    /// </summary>
    public static DisposableAutoProfile GetAutoProfile()
    {
        if(!AutoProfileEnabled) return dummyDisposable;
        lock(autoProfiles)
        {
            DisposableAutoProfile result = null;
            if(!autoProfiles.TryGetValue(THREAD.Thread.CurrentThread, out result))
            {
                result = new DisposableAutoProfile();
                autoProfiles.Add(THREAD.Thread.CurrentThread,result);
            }
            return result;
        }
    }

    public static bool AutoProfileEnabled = false;

    static Dictionary<THREAD.Thread, ThreadedProfile> profiles = new Dictionary<THREAD.Thread, ThreadedProfile>();

    /// <summary>
    /// Creates the calling thread's profile on first use. The thread's hash code becomes the
    /// identifier shown by Flush. Push and Pop take the same lock again here; Monitor locks are
    /// reentrant, so this does not deadlock.
    /// </summary>
    static ThreadedProfile CurrentProfile
    {
        get
        {
            lock(profiles)
            {
                ThreadedProfile profile = null;
                if(!profiles.TryGetValue(THREAD.Thread.CurrentThread, out profile) )
                {
                    profile = new ThreadedProfile( THREAD.Thread.CurrentThread.GetHashCode().ToString() );
                    profiles.Add(THREAD.Thread.CurrentThread, profile);
                }
                return profile;
            }
        }
    }

    static ProfileSample CurrentSample { get { return CurrentProfile.currentSample; } }
    static ProfileSample GetSample(string name) { return CurrentProfile.GetSample(name); }

    static SimpleProfile()
    {
        Reset();
    }

    /// <summary>
    /// Replaces every thread's stack with a fresh root and zeroes all samples but keeps their
    /// names. Sections still open lose their place, so their later Pops find only the root and
    /// return early.
    /// </summary>
    public static void Reset()
    {
        lock(profiles)
        {
            foreach(ThreadedProfile profile in profiles.Values)
            {
                profile.stack.Clear();
                profile.currentSample = new ProfileSample(string.Empty);
                profile.stack.Add(profile.currentSample);
                foreach(ProfileSample s in profile.samples.Values)
                {
                    s.Reset();
                }
            }
        }
    }

    /// <summary>
    /// The lock is held through the whole Push, because another thread's Flush may read the same
    /// dictionaries.
    /// </summary>
    public static void Push(string name)
    {
        lock(profiles) CurrentProfile.Push(name);
    }

    public static void Pop(string name = null)
    {
        lock(profiles) CurrentProfile.Pop(name);
    }

    /// <summary>
    /// Both snapshots copy under the lock, so Flush can iterate while other threads keep adding
    /// samples.
    /// </summary>
    static List<ThreadedProfile> ProfilesSnapshot()
    {
        lock(profiles)
        {
            return profiles.Values.ToList();
        }
    }

    static List<ProfileSample> SamplesSnapshot(ThreadedProfile profile)
    {
        lock(profiles)
        {
            return profile.samples.Values.ToList();
        }
    }

    public static void Flush(bool reset = true, bool unifyThreads = true)
    {
        Debug.Log("###     PROFILE RESULTS:");

        // When unifying, samples with the same name on different threads are summed. For example,
        // "Load" with 0.2 s self time on two threads is reported as 0.4 s.
        if (unifyThreads)
        {
            Dictionary<string, float> selfTimes = new Dictionary<string, float>();
            Dictionary<string, float> totalTimes = new Dictionary<string, float>();
            Dictionary<string, int> calls = new Dictionary<string, int>();
            foreach (ThreadedProfile profile in ProfilesSnapshot())
            {
                foreach (ProfileSample sample in SamplesSnapshot(profile))
                {
                    float selfTime = 0.0f;
                    selfTimes.TryGetValue(sample.name, out selfTime);
                    selfTime += sample.SelfTime;
                    selfTimes[sample.name] = selfTime;

                    float totalTime = 0.0f;
                    totalTimes.TryGetValue(sample.name, out totalTime);
                    totalTime += sample.TotalTime;
                    totalTimes[sample.name] = totalTime;

                    int call = 0;
                    calls.TryGetValue(sample.name, out call);
                    call += sample.calls;
                    calls[sample.name] = call;
                }
            }

            List<string> names = (from p in selfTimes.Keys
                                   orderby selfTimes[p] descending
                                   select p).ToList();

            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                float t = selfTimes[name];
                // Entries under 1 ms of self time are skipped. The printed times are rounded to
                // three decimals of a second.
                if (t < 0.001f) continue;
                Debug.Log(name + "(" + calls[name] + "): " + Math.Round(t, 3) + "  (Total: " + Math.Round(totalTimes[name], 3) + ")");
            }
        }
        else
        {
            foreach (ThreadedProfile profile in ProfilesSnapshot())
            {
                Debug.Log("\n\nFlushing Thread: " + profile.identifier);
                List<ProfileSample> samples = (from p in SamplesSnapshot(profile)
                                               orderby p.SelfTime descending
                                               select p).ToList();

                for (int i = 0; i < samples.Count; i++)
                {
                    ProfileSample sample = samples[i];
                    if (sample.SelfTime < 0.001f) continue;
                    Debug.Log(sample.name + "(" + sample.calls + "): " + Math.Round(sample.SelfTime, 3) + "  (Total: " + Math.Round(sample.TotalTime, 3) + ")");
                }
            }
        }
        Debug.Log("###     ----------------");

        // By default, every count and timer starts again from zero after each report.
        if (reset) Reset();
    }
}
