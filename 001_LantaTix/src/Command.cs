/*
 * Wraps an action, either synchronous or asynchronous, together with an optional guard, in a plain
 * form and in a form that takes one parameter. Synchronous actions are adapted to return a
 * completed task, so callers await Execute the same way in every case. CanExecute returns true
 * when no guard was given, and Execute itself never consults the guard.
 */
using System;
using System.Threading.Tasks;

namespace LantaTix
{
    public sealed class Command
    {
        /// <summary>
        /// Null when the command was built without a guard, and CanExecute treats that as always
        /// executable.
        /// </summary>
        private readonly Func<bool> canExecute;

        private readonly Func<Task> execute;

        public Command(Action execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            // The wrapper runs the action synchronously, so an exception it throws leaves Execute
            // directly rather than through the returned task.
            this.execute = () =>
            {
                execute();
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// Chains to the one-argument constructor first, so a null execute throws before canExecute
        /// is checked.
        /// </summary>
        public Command(Action execute, Func<bool> canExecute) : this(execute)
        {
            if (canExecute == null)
            {
                throw new ArgumentNullException(nameof(canExecute));
            }

            this.canExecute = canExecute;
        }

        public Command(Func<Task> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            this.execute = execute;
        }

        public Command(Func<Task> execute, Func<bool> canExecute) : this(execute)
        {
            if (canExecute == null)
            {
                throw new ArgumentNullException(nameof(canExecute));
            }

            this.canExecute = canExecute;
        }

        public Task Execute()
        {
            return this.execute();
        }

        public bool CanExecute()
        {
            return (this.canExecute == null || this.canExecute());
        }
    }

    public sealed class Command<T>
    {
        private readonly Func<T, bool> canExecute;

        private readonly Func<T, Task> execute;

        public Command(Action<T> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            // Same adaptation as the plain form: the parameter is passed through and a completed
            // task is returned.
            this.execute = (obj) =>
            {
                execute(obj);
                return Task.CompletedTask;
            };
        }

        public Command(Action<T> execute, Func<T, bool> canExecute) : this(execute)
        {
            if (canExecute == null)
            {
                throw new ArgumentNullException(nameof(canExecute));
            }

            this.canExecute = canExecute;
        }

        public Command(Func<T, Task> execute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            this.execute = execute;
        }

        public Command(Func<T, Task> execute, Func<T, bool> canExecute) : this(execute)
        {
            if (canExecute == null)
            {
                throw new ArgumentNullException(nameof(canExecute));
            }

            this.canExecute = canExecute;
        }

        /// <summary>
        /// The parameter goes straight to the stored delegate, and the guard is not checked here.
        /// </summary>
        public Task Execute(T parameter)
        {
            return this.execute(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return (this.canExecute == null || this.canExecute(parameter));
        }
    }
}
