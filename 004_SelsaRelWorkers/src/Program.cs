/*
 * The SelsaRel.Workers entry point: one worker process whose standard input and output carry the
 * frames of its job channel.
 */
return SelsaRel.Workers.WorkerHost.Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
