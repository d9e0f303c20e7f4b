// Stand-in for Unity's InputSystem class and Observable helpers (UnityEngine.InputSystem, .Utilities): only what this project calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Button presses reach subscribers only when the host engine raises them, each through the
    /// engine's Invoke, unlike Unity, where device input feeds them; Reset drops every
    /// subscription.
    /// </summary>
    public static class InputSystem
    {
        static readonly List<IObserver<InputControl>> observers = new List<IObserver<InputControl>>();

        public static IObservable<InputControl> onAnyButtonPress { get; } = new ButtonPresses();

        internal static void Reset() => observers.Clear();

        internal static void RaiseButtonPress(InputControl control)
        {
            foreach (IObserver<InputControl> observer in observers.ToArray())
                StandIn.Engine.Invoke(() => observer.OnNext(control));
        }

        sealed class ButtonPresses : IObservable<InputControl>
        {
            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                observers.Add(observer);
                return new Subscription(observer);
            }
        }

        sealed class Subscription : IDisposable
        {
            readonly IObserver<InputControl> observer;

            public Subscription(IObserver<InputControl> observer) => this.observer = observer;

            public void Dispose() => observers.Remove(observer);
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public static class Observable
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) =>
            source.Subscribe(new CallObserver<TValue>(action));

        sealed class CallObserver<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> action;

            public CallObserver(Action<TValue> action) => this.action = action;

            public void OnNext(TValue value) => action(value);
            public void OnCompleted() { }
            public void OnError(Exception error) { }
        }
    }
}
