// Stands in for Firebase.Extensions: the continuation runs on the engine's main thread in a later frame.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            Engine.Post(() => continuation(task));
            return task;
        }
    }
}
