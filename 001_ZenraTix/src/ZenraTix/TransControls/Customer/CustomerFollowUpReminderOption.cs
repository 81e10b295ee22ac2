/*
 * Selectable reminder choice with a fixed Value and Text; IsSelected raises PropertyChanged and
 * then SelectionChanged only when the value actually changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenraTix.TransControls.Customer
{
    public sealed class CustomerFollowUpReminderOption : ObservableObject
    {
        private bool _isSelected;

        public int Value { get; }

        public string Text { get; }

        /// <summary>
        /// Carries no arguments, so listeners must read the options themselves.
        /// </summary>
        public event Action? SelectionChanged;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (SetProperty(ref _isSelected, value))
                {
                    SelectionChanged?.Invoke();
                }
            }
        }

        public CustomerFollowUpReminderOption(int value, string text, bool selected)
        {
            Value = value;
            Text = text;
            // Assigns the field directly, so the initial selection raises neither event.
            _isSelected = selected;
        }
    }
}
