namespace FendeLin.Core.Utils
{
    public static class RetryPolicy
    {
        // Runs the action, then up to `retries` more times after a failure, delayMs apart; a
        // cancellation of ct is never retried, and the last failure propagates.
        public static async Task ExecuteAsync(Func<Task> action, CancellationToken ct, int retries, int delayMs)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    await action();
                    return;
                }
                catch (Exception) when (attempt < retries && !ct.IsCancellationRequested)
                {
                    await Task.Delay(delayMs, ct);
                }
            }
        }
    }
}
