namespace Doslovno.Core.Clipboard;

/// <summary>
/// Повторные попытки записи в буфер с фиксированной паузой.
/// </summary>
/// <remarks>
/// Буфер обмена Windows — общий ресурс: его занимает на миг любая программа.
/// Отказ <c>OpenClipboard</c> почти всегда проходит, стоит повторить после
/// короткой паузы.
/// </remarks>
public sealed class ClipboardRetryPolicy
{
   /// <summary>По умолчанию — 8 попыток с паузой 300 мс.</summary>
   public const int DefaultMaxAttempts = 8;

   /// <summary>По умолчанию между попытками — 300 мс.</summary>
   public static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(300);

   private readonly Action<TimeSpan> _delayAction;

   public ClipboardRetryPolicy(
      int maxAttempts = DefaultMaxAttempts,
      TimeSpan? delay = null,
      Action<TimeSpan>? delayAction = null)
   {
      ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);

      var pause = delay ?? DefaultDelay;
      if (pause < TimeSpan.Zero)
      {
         throw new ArgumentOutOfRangeException(
            nameof(delay), pause, "Пауза между попытками не может быть отрицательной.");
      }

      MaxAttempts = maxAttempts;
      Delay = pause;
      _delayAction = delayAction ?? Thread.Sleep;
   }

   /// <summary>Сколько всего попыток сделается.</summary>
   public int MaxAttempts { get; }

   /// <summary>Пауза между попытками.</summary>
   public TimeSpan Delay { get; }

   /// <summary>
   /// Выполняет запись, повторяя её при отказе.
   /// </summary>
   /// <param name="write">
   /// Сама запись — бросает исключение при отказе.
   /// </param>
   public ClipboardWriteOutcome Execute(Action write)
   {
      ArgumentNullException.ThrowIfNull(write);

      var reason = "";

      // With the default policy of 8 attempts and 300 ms, a total failure waits 7 pauses, about
      // 2.1 s, because no pause follows the last attempt.
      for (var attempt = 1; attempt <= MaxAttempts; attempt++)
      {
         try
         {
            write();
            return ClipboardWriteOutcome.Success(attempt);
         }
         catch (OperationCanceledException)
         {
            // Cancellation is passed straight up and never counted as a failed attempt, so it ends
            // the retries at once.
            throw;                        // отмена — тут не лечится повтором
         }
         catch (Exception ex)
         {
            // Only the last failure's description is kept; earlier reasons are overwritten on each
            // attempt.
            reason = Describe(ex);
         }

         // A zero Delay skips the delay call entirely, so tests and callers with no pause never
         // invoke the sleep action.
         if (attempt < MaxAttempts && Delay > TimeSpan.Zero)
         {
            _delayAction(Delay);
         }
      }

      // The loop only ends here after every attempt has thrown, so Attempts equals MaxAttempts on
      // this path.
      return ClipboardWriteOutcome.Failure(MaxAttempts, reason);
   }

   /// <summary>
   /// Исполняет запрос, выбирая штатный метод писателя по виду содержимого.
   /// </summary>
   public ClipboardWriteOutcome Execute(IClipboardWriter writer, ClipboardWriteRequest request)
   {
      ArgumentNullException.ThrowIfNull(writer);
      ArgumentNullException.ThrowIfNull(request);

      // Kind Nothing returns before any attempt, so the writer is never called and the outcome
      // reports zero attempts.
      if (request.Kind == ClipboardPayloadKind.Nothing)
      {
         return ClipboardWriteOutcome.NothingToWrite;
      }

      return Execute(() => writer.Write(request));
   }

   private static string Describe(Exception ex)
   {
      // A blank message would leave the reason unreadable, so the exception type name is used
      // alone.
      return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : $"{ex.GetType().Name}: {ex.Message}";
   }
}
