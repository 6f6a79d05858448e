using System;

namespace RenbeTor.Updater
{
    /// <summary>
    /// Represents the method that will handle progress changes duing the update process.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void UpdateProgressChangedEventHandler(object sender, UpdateProgressChangedEventArgs e);

    /// <summary>
    /// Provides data for the <see cref="UpdateProgressChangedEventHandler"/> delegate.
    /// </summary>
    public class UpdateProgressChangedEventArgs : EventArgs
    {
        public int TotalSteps { get; private set; }
        public UpdateSteps CurrentStep { get; private set; }
        /// <summary>
        /// Percentage within CurrentStep, from 0 to 100.
        /// </summary>
        public int CurrentStepProgress { get; private set; }

        /// <summary>
        /// Leaves every property at its default: zero steps, the zero value of UpdateSteps and zero
        /// progress.
        /// </summary>
        public UpdateProgressChangedEventArgs() { }

        public UpdateProgressChangedEventArgs(int totalSteps, UpdateSteps currentStep, int currentStepProgress)
        {
            this.TotalSteps = totalSteps;
            this.CurrentStep = currentStep;
            this.CurrentStepProgress = currentStepProgress;
        }
    }
}
