/*
 * The exception a pool job fails with when its worker could not run it: the worker crashed, hung,
 * broke the protocol or couldn't be started, or it reported an error with no matching exception
 * type. The failure record says which job and why.
 */
namespace SelsaRel.Workers;

/// <summary>A job that failed in or for want of a worker process.</summary>
public sealed class WorkerJobException : Exception
{
    public WorkerJobException(WorkerFailure failure, bool isStartFailure = false)
        : base(failure.Reason)
    {
        Failure = failure;
        IsStartFailure = isStartFailure;
    }

    /// <summary>The failure as the pool recorded it.</summary>
    public WorkerFailure Failure { get; }

    /// <summary>True when no worker could be started for the job, so it never ran.</summary>
    public bool IsStartFailure { get; }
}
