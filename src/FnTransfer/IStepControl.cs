using System;

namespace FnTransfer
{
    /// <summary>
    /// Contract for one wizard step. The step only raises its button events, and whoever subscribes
    /// decides how to navigate. The saved state is what RestoreSavedState gets back to restore this
    /// step. The parameter is what this step hands on, and it arrives at another step through
    /// SetParameter.
    /// </summary>
    public interface IStepControl
    {
        /// <summary>
        ///     Вызывается пошагово для инициализации данных шага после инициализации UI.
        /// </summary>
        void Initialize(AppEnvironment env);

        /// <summary>
        ///     Заголовок шага.
        /// </summary>
        string Title { get; }

        /// <summary>
        ///     Описание шага.
        /// </summary>
        string Description { get; }

        void OnClosing();

        /// <summary>
        ///     Событие генерируется при нажатии кнопки "Отмена" шаге.
        /// </summary>
        event EventHandler CancelClicked;

        /// <summary>
        ///     Событие генерируется при нажатии кнопки "Назад" шаге.
        /// </summary>
        event EventHandler BackClicked;

        /// <summary>
        ///     Событие генерируется при нажатии кнопки "Далее" шаге.
        /// </summary>
        event EventHandler NextClicked;

        /// <summary>
        ///     Событие генерируется при нажатии кнопки "Завершить" шаге.
        /// </summary>
        event EventHandler FinishClicked;

        /// <summary>
        ///     Предоставляет состояние шага для сохранения.
        /// </summary>
        object GetStateToSave();

        /// <summary>
        ///     Предоставляет данные шага для передачи далее.
        /// </summary>
        object GetParameter();

        /// <summary>
        ///     Восстанавливает состояние шага из сохраненного значения.
        /// </summary>
        void RestoreSavedState(object savedState);

        /// <summary>
        ///     Задает данные шага, переданные с предыдущего.
        /// </summary>
        void SetParameter(object parameter);
    }
}
