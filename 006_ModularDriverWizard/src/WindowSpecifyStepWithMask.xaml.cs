using System;
using System.Windows;
using System.Windows.Controls;

namespace ModularDriverWizard
{
    /// <summary>
    /// Edits one step of an interrupt detect, removal or disable sequence, or of the geographical address
    /// read (a read or a masked read). Window1 opens it modeless and disables itself; OK hands the step to
    /// Window1.AddStep, and closing enables Window1 again.
    /// </summary>
    public partial class WindowSpecifyStepWithMask : Window
    {
        private static readonly int[] DataWidths = { 8, 16, 32, 64 };
        private readonly Window1 m_owner;
        private readonly SequenceStep m_step;

        public WindowSpecifyStepWithMask(Window1 owner, StepType stepType, SequenceStep step)
        {
            InitializeComponent();
            m_owner = owner;
            m_step = step;
            Owner = owner;
            Closed += delegate { m_owner.IsEnabled = true; };
            if (stepType == StepType.InterruptDetect)
            {
                Title = "Specify Interrupt Detect Step";
            }
            else if (stepType == StepType.InterruptQuisce)
            {
                Title = "Specify Interrupt Removal Step";
            }
            else if (stepType == StepType.FailSafe)
            {
                Title = "Specify Interrupt Disable Step";
            }
            else if (stepType == StepType.GeographicalAddress)
            {
                Title = "Specify Geographical Address Step";
            }

            cbxAccess.ItemsSource = stepType == StepType.GeographicalAddress
                ? new SequenceStepAccessType[] { SequenceStepAccessType.Read, SequenceStepAccessType.MaskedReadOfGeoAddr }
                : new SequenceStepAccessType[] { SequenceStepAccessType.Read, SequenceStepAccessType.Write,
                    SequenceStepAccessType.Compare, SequenceStepAccessType.NotEqualsCompare, SequenceStepAccessType.MaskedRW };
            cbxAccess.SelectedItem = step.AccessType;
            cbxWidth.SelectedIndex = Array.IndexOf(DataWidths, step.DataWidth);
            cbxSpace.SelectedIndex = step.BarNum;
            mtbOffset.Text = step.ByteOffset;
            mtbMask.Text = step.StaticMask;
            mtbValue.Text = step.WriteCompareValue;
        }

        private void cbxAccess_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SequenceStepAccessType accessType = (SequenceStepAccessType)cbxAccess.SelectedItem;
            mtbMask.IsEnabled = SequenceStep.UsesMask(accessType);
            mtbValue.IsEnabled = SequenceStep.UsesValue(accessType);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (cbxAccess.SelectedIndex < 0)
            {
                MessageBox.Show("Choose the access type.");
                return;
            }
            SequenceStepAccessType accessType = (SequenceStepAccessType)cbxAccess.SelectedItem;
            if ((cbxWidth.SelectedIndex < 0) || (mtbOffset.Text.Length == 0)
                || (SequenceStep.UsesMask(accessType) && mtbMask.Text.Length == 0)
                || (SequenceStep.UsesValue(accessType) && mtbValue.Text.Length == 0))
            {
                MessageBox.Show("Enter the width, the offset and, where the access type uses them, the mask and the value (hex digits).");
                return;
            }
            m_step.AccessType = accessType;
            m_step.DataWidth = DataWidths[cbxWidth.SelectedIndex];
            m_step.BarNum = cbxSpace.SelectedIndex;
            m_step.ByteOffset = mtbOffset.Text;
            m_step.StaticMask = mtbMask.Text;
            m_step.WriteCompareValue = mtbValue.Text;
            m_owner.AddStep(m_step);
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
