/*
 * Keeps a settings panel's checkboxes and sliders in step with a Settings object. Assigning
 * Settings pushes its values onto the controls and labels, and each control's handler writes its
 * value back into the current settings. The three level sliders also send their value to the
 * EmbeddedModel. Packets assigned to Update refresh only the volume text of those level sliders,
 * while the write button and mock controls just raise events for the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using G818Sys;


namespace TransportApp {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class G818SettingsUi : ContentView {

    public enum ButtonClickMessage {Write};

    /// <summary>
    /// Starts as a default instance until the Settings setter replaces it; every handler edits
    /// whichever instance is current.
    /// </summary>
    private Settings settings = new Settings();
    /// <summary>
    /// Both lists are reversed after filling, so index i is bit i of the matching byte mask: the
    /// last box listed (tkpd/tkpl) is bit 0 and the first (lv1d/lv1l) is bit 7.
    /// </summary>
    List<CheckBox> disables, latches;

    private EmbeddedModel dev;

    /// <summary>
    /// Each volume is shown with two decimals and the packet's units, so 12.5 with units U reads
    /// "12.50 U".
    /// </summary>
    public RTUpdatePacket Update { set {
      string unitsString = value.GetVolumeUnitsString();
      var volStr = string.Format("{0:0.00} {1}", value.RT_ShutdownVolume, unitsString);
      shutdownSlider.VolumeString = volStr;
      volStr = string.Format("{0:0.00} {1}", value.RT_WarningVolume, unitsString);
      alarmSlider.VolumeString = volStr;
      volStr = string.Format("{0:0.00} {1}", value.RT_ResetVolume, unitsString);
      resetSlider.VolumeString = volStr;
    } }

    public event EventHandler<ButtonClickMessage> ButtonClicked = null;
    public event EventHandler<int> MockLevelChanged = null;

    public Settings Settings {
      get { return (settings); }
      set {
        settings = value;
        for (int i = 0; i < disables.Count; i++) {
          // Tests bit i, so a ForceDisable of 0x05 checks the boxes at indexes 0 and 2.
          disables[i].IsChecked = Convert.ToBoolean(settings.ForceDisable & (1 << i));
          latches[i].IsChecked = Convert.ToBoolean(settings.ThisLatches & (1 << i));
        }
        // LevelAlarms is indexed 0 for the alarm level, 1 for reset and 2 for shutdown, the same
        // mapping the slider handlers write back.
        resetSlider.Value = settings.LevelAlarms[1];
        alarmSlider.Value = settings.LevelAlarms[0];
        shutdownSlider.Value = settings.LevelAlarms[2];
        pressureSlider.Value = settings.a4to20Threshold;
        // The slider works in ticks of 30000 stored units, which setInactivityLabel shows as
        // half-minute steps.
        inactivitySlider.Value = settings.PeriodExpiration/30000;
        SetResetLabel(settings.LevelAlarms[1]);
        SetAlarmLabel(settings.LevelAlarms[0]);
        SetShutdownLabel(settings.LevelAlarms[2]);
        SetPressureLabel(settings.a4to20Threshold);
        int ticks = settings.PeriodExpiration / 30000;
        // A positive value under 30000 gives 0 ticks and would show as "Disabled", so the stored
        // value is zeroed to match the label.
        if (ticks == 0 && settings.PeriodExpiration > 0) {
          settings.PeriodExpiration = 0; // patch for millisecond version
        }
        setInactivityLabel(ticks);
        unitsSelector.Value = (int)settings.TemperatureUnits;
      }
    }
    public G818SettingsUi(EmbeddedModel dev_) {
      InitializeComponent();
      dev = dev_;
      disables = new List<CheckBox>(new CheckBox[] {
        lv1d,lv2d,lv3d,vv1d,vv2d,vv3d,llpd,tkpd,
      });
      disables.Reverse();
      latches = new List<CheckBox>(new CheckBox[] {
        lv1l,lv2l,lv3l,vv1l,vv2l,vv3l,llpl,tkpl,
      });
      latches.Reverse();
      for (int i = 0; i < disables.Count; i++) {
        disables[i].CheckedChanged += disables_CheckedChanged;
        latches[i].CheckedChanged += latches_CheckedChanged;
      }
      inactivitySlider.ValueChanged += InactivitySlider_ValueChanged;
      resetSlider.ValueChanged += ResetSlider_ValueChanged;
      alarmSlider.ValueChanged += AlarmSlider_ValueChanged;
      shutdownSlider.ValueChanged += ShutdownSlider_ValueChanged;
      pressureSlider.ValueChanged += PressureSlider_ValueChanged;
      writeButton.Clicked += WriteButton_Clicked;
      unitsSelector.SelectionChanged += UnitsSelector_SelectionChanged;
      mockSlider.ValueChanged += MockSlider_ValueChanged;
      mockCheck.CheckedChanged += MockCheck_CheckedChanged;
    }

    private void MockCheck_CheckedChanged(object sender, CheckedChangedEventArgs e) {
      // Sends -1 when mocking is turned off, otherwise the slider's current value.
      MockLevelChanged?.Invoke(this, e.Value ? mockSlider.Value : -1);
      mockSlider.IsEnabled = e.Value;
    }

    private void MockSlider_ValueChanged(object sender, int e) {
      mockSlider.VolumeString = getLevelString(e);
      if (mockCheck.IsChecked) {
        MockLevelChanged?.Invoke(this, e);
      }
    }

    private void UnitsSelector_SelectionChanged(object sender, int e) {
      settings.TemperatureUnits = (TemperatureUnits)e;
    }

    private void WriteButton_Clicked(object sender, EventArgs e) {
      ButtonClicked?.Invoke(this, ButtonClickMessage.Write);
    }

    private void PressureSlider_ValueChanged(object sender, int e) {
      SetPressureLabel(e);
      settings.a4to20Threshold = (ushort)e;
    }

    protected void SetPressureLabel(int counts) {
      // Counts are hundredths of a milliamp, so 400 shows "4.00mA"; 389 or below shows "Disabled".
      if (counts > 389) {
        pressureSlider.VolumeString = string.Format("{0:0.00mA}", counts / 100F);        
      }
      else {
        pressureSlider.VolumeString = "Disabled";
      }
    }

    private void ShutdownSlider_ValueChanged(object sender, int e) {
      SetShutdownLabel(e);
      // Passes the shutdown level to the model as well as storing it in LevelAlarms[2].
      dev.SLevelSelected = e;
      settings.LevelAlarms[2] = e;
    }

    protected void SetShutdownLabel(int counts) {
      shutdownSlider.LevelString = getLevelString(counts);
    }

    private void AlarmSlider_ValueChanged(object sender, int e) {
      SetAlarmLabel(e);
      dev.WLevelSelected = e;
      settings.LevelAlarms[0] = e;
    }

    protected void SetAlarmLabel(int counts) {
      alarmSlider.LevelString = getLevelString(counts);
    }

    private void ResetSlider_ValueChanged(object sender, int e) {
      SetResetLabel(e);
      dev.RLevelSelected = e;
      settings.LevelAlarms[1] = e;
    }

    protected void SetResetLabel(int counts) {
      resetSlider.LevelString = getLevelString(counts);
    }

    private void InactivitySlider_ValueChanged(object sender, int e) {
      setInactivityLabel(e);
      // Converts ticks back to stored units, so 3 ticks gives 90000.
      settings.PeriodExpiration = e * 30000;
    }

    protected void setInactivityLabel(int ticks) {
      if (ticks > 0) {
        // Two ticks make a minute, so 3 ticks reads "1 min" and "30 sec".
        int min = ticks / 2;
        int sec = (ticks % 2) * 30;
        inactivitySlider.LevelString = string.Format("{0} min", min);
        inactivitySlider.VolumeString = string.Format("{0:00} sec", sec);
      }
      else {
        inactivitySlider.LevelString = "";
        inactivitySlider.VolumeString = "Disabled";
      }
    }

    private void latches_CheckedChanged(object sender, CheckedChangedEventArgs e) {
      CheckBox c = sender as CheckBox;
      if (c is not null) {
        // The list position is the bit number, because the list order was set in the constructor;
        // a sender not in the list is ignored.
        int index = latches.IndexOf(c);
        if (index > -1) {
          if (c.IsChecked) {
            // The mask is cast to byte, so only bits 0 to 7 apply, and the clear branch ANDs with
            // the inverted mask to drop just this bit.
            settings.ThisLatches |= (byte)(1 << index);
          }
          else {
            settings.ThisLatches &= (byte)~(1 << index);
          }
        }
      }
    }

    private void disables_CheckedChanged(object sender, CheckedChangedEventArgs e) {
      CheckBox c = sender as CheckBox;
      if (c is not null) {
        int index = disables.IndexOf(c);
        if (index > -1) {
          if (c.IsChecked) {
            settings.ForceDisable |= (byte)(1 << index);
          }
          else {
            settings.ForceDisable &= (byte)~(1 << index);
          }
        }
      }
    }

    /// <summary>
    /// Counts are quarter inches, so 9 gives 2 whole inches and 1 × 25 hundredths, "2.25\""; zero
    /// or negative counts give "0.00\"".
    /// </summary>
    protected string getLevelString(int count) {
      if (count > 0) {
        int wholeInches = count / 4;
        int fracInches = (count % 4) * 25;
        return String.Format("{0}.{1:00}\"", wholeInches, fracInches);
      }
      else {
        return "0.00\"";
      }
    }
  }
}
