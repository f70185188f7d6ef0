namespace Doslovno.Core.Runtime;

/// <summary>
/// Пара именованных ядерных объектов приложения: мьютекс монополии (<see cref="MutexName"/>)
/// и событие активации (<see cref="ActivationEventName"/>). Создает только
/// <see cref="InstanceNames"/>.
/// </summary>
public readonly record struct InstanceIdentity(string MutexName, string ActivationEventName);
