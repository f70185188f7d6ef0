namespace Doslovno.Core.Clipboard;

/// <summary>
/// Исход записи в буфер — успех или отказ с понятной причиной.
/// </summary>
/// <remarks>
/// Буфер обмена Windows — общий ресурс: его может на миг занять любая
/// программа, поэтому единичная неудача почти всегда пропадает при повторной
/// попытке. Пользователь узнаёт о проблеме только тогда, когда повторы уже
/// кончились.
/// </remarks>
public sealed record ClipboardWriteOutcome
{
   /// <summary>Нечего было записывать — попытки не делались.</summary>
   public static readonly ClipboardWriteOutcome NothingToWrite = new(true, 0, "");

   /// <summary>
   /// Private so every instance comes from Success, Failure or NothingToWrite, which keep
   /// FailureReason empty on success and Attempts at least 1 for a real success.
   /// </summary>
   private ClipboardWriteOutcome(bool succeeded, int attempts, string failureReason)
   {
      Succeeded = succeeded;
      Attempts = attempts;
      FailureReason = failureReason;
   }

   /// <summary>Запись удалась.</summary>
   public bool Succeeded { get; }

   /// <summary>Сколько попыток сделано.</summary>
   public int Attempts { get; }

   /// <summary>Почему писать не удалось — пусто при успехе.</summary>
   public string FailureReason { get; }

   /// <summary>Удача потребовала повтора — так и стоит записать в журнал.</summary>
   public bool Retried => Attempts > 1;

   public static ClipboardWriteOutcome Success(int attempts)
   {
      // A success needs at least one attempt; NothingToWrite is the only success with zero
      // attempts, so Retried stays false for it.
      ArgumentOutOfRangeException.ThrowIfLessThan(attempts, 1);
      return new ClipboardWriteOutcome(true, attempts, "");
   }

   public static ClipboardWriteOutcome Failure(int attempts, string reason)
   {
      // Zero is allowed here because a failure may be reported before any attempt is made.
      ArgumentOutOfRangeException.ThrowIfNegative(attempts);
      ArgumentNullException.ThrowIfNull(reason);
      return new ClipboardWriteOutcome(false, attempts, reason);
   }

   public override string ToString()
   {
      if (!Succeeded)
      {
         return $"ClipboardWriteOutcome: отказ после {Attempts} попыт., причина: {FailureReason}";
      }

      return $"ClipboardWriteOutcome: успех с попытки {Attempts}";
   }
}
