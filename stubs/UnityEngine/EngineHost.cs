// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: the host handles (stand-in only), with which the example and
// the tests play the host: run frames, press keys, turn the mouse wheel, see whether the application
// asked to quit.
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        // One frame: one fixed step of 0.02 s (FixedUpdate, physics with its collision messages,
        // coroutines waiting for the fixed update), then Update, the other coroutines and the Invoke
        // timers, LateUpdate, the cameras' callbacks, coroutines waiting for the end of the frame, and
        // last the objects destroyed during the frame.
        public static void Frame()
        {
            Time.frameCount++;
            Time.time += Time.fixedDeltaTime;
            RunStarts();
            Send("FixedUpdate");
            Rigidbody.Simulate(Time.fixedDeltaTime);
            Coroutines.Resume(Coroutine.Wait.FixedStep);
            RunStarts();
            Send("Update");
            Coroutines.Resume(Coroutine.Wait.Frame, Coroutine.Wait.Seconds, Coroutine.Wait.Other);
            Coroutines.RunInvokes();
            Send("LateUpdate");
            foreach (Camera camera in Scene.cameras.ToArray())
                if (camera && camera.isActiveAndEnabled)
                {
                    Camera.onPreCull?.Invoke(camera);
                    Camera.onPreRender?.Invoke(camera);
                }
            Coroutines.inEndOfFrame = true;
            Coroutines.Resume(Coroutine.Wait.EndOfFrame);
            Coroutines.inEndOfFrame = false;
            Scene.DestroyPending();
            Input.down.Clear();
            Input.up.Clear();
            Input.mouseScrollDelta = Vector2.zero;
            foreach (KeyCode key in tapped) Release(key);
            tapped = new KeyCode[0];
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        // Runs whole frames until the given time has passed, or until the application asks to quit.
        public static void Run(float seconds)
        {
            float end = Time.time + seconds - Time.fixedDeltaTime / 2f;
            while (Time.time < end && !QuitRequested) Frame();
        }

        // A pressed key reads as down in the next frame and as held until released.
        public static void Press(KeyCode key)
        {
            if (Input.held.Add(key)) Input.down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (Input.held.Remove(key)) Input.up.Add(key);
        }

        // Pressed for the next frame, released after it.
        public static void Tap(KeyCode key)
        {
            Press(key);
            tapped = tapped.Append(key).ToArray();
        }

        // Turns the mouse wheel for the next frame: up (toward the screen) is positive.
        public static void Scroll(float amount) => Input.mouseScrollDelta = new Vector2(0f, amount);

        private static KeyCode[] tapped = new KeyCode[0];

        public static bool QuitRequested => Application.quitting;

        private static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in Scene.behaviours.ToArray())
                if (behaviour.live && !behaviour.started && !behaviour.destroyed)
                {
                    behaviour.started = true;
                    Scene.Send(behaviour, "Start");
                }
        }

        // Sends a message to every started behaviour that is enabled on an active object.
        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Scene.behaviours.ToArray())
                if (behaviour.live && behaviour.started && !behaviour.destroyed) Scene.Send(behaviour, message);
        }
    }
}
