/*
 * Lets the user change the encryption level of the device held by the SysLogSettingViewModel from
 * the XAML DataContext. Once loaded, the window reads the device's level through
 * PartialUpdateService and puts it in both the original-level combo (LevelBack) and the new-level
 * combo (Level). Each text change in the three password boxes, and each change of the new level,
 * reruns validateSetBtn. It picks which boxes to check from the pair of levels and enables Confirm
 * only if all of them pass. Confirm sends the new level, the password and both keys to the device
 * and closes the window, and the service callback shows the outcome.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.JTTraffic;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Toolsmenu.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Brireria.UI.Toolsmenu.View
{
    /// <summary>
    /// 加密等级
    /// </summary>
    /* 修改于 2025-09-23
     * 1.直接登录工具后，点击加密等级， 输入两次新密码，完毕后点击确认，提示报错
     * 2.重启app, 再次点加密等级，输入原密码，两次新密码完毕后，点击确认，可以跳转重启
     */
    /* 修改于 2025-10--23
     * 1.window 刚加载完成时，设置加密登记，后等级和原等级都是“无加密”，此时要把输入密码相关的内容都去除，检验通过，设置按钮可点击，
     * 
     * 2.当原等级不是“无加密”，新等级为“无加密”时，需要对原密码框进行校验，长度不为0，按钮可点击，
     * 当原等级“无加密”，新等级不为“无加密”时，对输入密码框进行校验， 通过，按钮可点击
     * 当原等级和新等级都不为“无加密”时，对输入密码和原密码输入框进行校验，都通过时按钮可点击
     */
    // 文件名：Brireria.UI.Toolsmenu/Toolsmenu/View/Encryption.xaml
    // 创建时间：2025/10/23 10:25:39
    public partial class Encryption : Common.Component.Lifecycle.LifecycleWindow
    {
        /// <summary>
        /// Taken from the XAML DataContext. Its CurrentDeviceModel is the device that every read
        /// and write in this window targets.
        /// </summary>
        private SysLogSettingViewModel currentViewModel;

        public Encryption()
        {
            InitializeComponent();
            currentViewModel = DataContext as SysLogSettingViewModel;
            // Confirm starts disabled. It is switched only by validateSetBtn, which runs when the
            // text changes in one of the three key and password boxes or the new level changes.
            ConfirmButton.IsEnabled = false;
            ConfirmButton.Click += ConfirmButton_Click;
            Loaded += (_, _) => ReadLevel();
        }

        /// <summary>
        /// 读取所选设备的当前加密等级：原等级与新等级都指向它
        /// </summary>
        private void ReadLevel()
        {
            // PartialUpdateService is one shared instance, so the target device is set again right
            // before each request instead of relying on an earlier call.
            PartialUpdateService.Instance.SetDeviceModel(currentViewModel.CurrentDeviceModel);
            PartialUpdateService.Instance.GetEncryption(result =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    // The callback touches controls, so it is marshalled to the UI thread. Both
                    // combos get the same value, so right after loading the original and new
                    // levels match. If the read fails, neither combo is given a value.
                    Dispatcher.Invoke(() => Level.SelectedValue = LevelBack.SelectedValue = result.Data.Encry.ToString());
                }
            });
        }

        /// <summary>
        /// 确认：把新等级、密码、新密钥与原密钥发给设备，窗口随即关闭，结果以提示条给出
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // The level combo holds the level as the string form of a byte, parsed back here. PWD2
            // is sent as the password, PWD as the new key and PWDold as the old key. Boxes that
            // were not checked for the chosen pair of levels are still sent as typed.
            var encryption = new Brireria.Core.Device.Model.JTTraffic.Encryption
            {
                Encry = byte.Parse((string)Level.SelectedValue),
                Password = PasswordImageBoxPWD2.Password,
                PasswordKey = PasswordImageBoxPWD.Password,
                OldPasswordKey = PasswordImageBoxPWDold.Password,
            };
            PartialUpdateService.Instance.SetDeviceModel(currentViewModel.CurrentDeviceModel);
            PartialUpdateService.Instance.SetEncryption(encryption, result => ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource(result.IsSuccess ? "Debug_SetSuccessTip" : "Debug_SetFailedTip"), result.IsSuccess ? ResultType.Success : ResultType.Fail));
            // The window closes as soon as the request is issued, without waiting for the device.
            // The success or failure tip comes from the callback, so it can appear after the
            // window is gone.
            this.Close();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void PasswordImageBoxPWDold_TextChanged(object sender, TextChangedEventArgs e)
        {
            validateSetBtn();
        }

        private void PasswordImageBoxPWD_TextChanged(object sender, TextChangedEventArgs e)
        {
            validateSetBtn();
        }
        
        private void Level_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            validateSetBtn();
        }

        private void PasswordImageBoxPWD2_TextChanged(object sender, TextChangedEventArgs e)
        {
            validateSetBtn();
        }

        /// <summary>
        /// 校验加密等级设置按钮
        /// </summary>
        private void validateSetBtn()
        {
            // This can run before ConfirmButton is connected, for example when a selection event
            // fires while the XAML is still loading, so both branches skip the update in that
            // case.
            if (validate())
            {
                if (ConfirmButton != null)
                {
                    ConfirmButton.IsEnabled = true;   //设置按钮可点击
                }
            }
            else
            {
                if (ConfirmButton != null)
                {
                    ConfirmButton.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Chooses checks from the original level and the new level, where "0" is the no-encryption
        /// value. The password box is checked in every branch, the new key is added when the new
        /// level is not "0", and the old key when the original level is not "0". For example,
        /// original "0" and new "1" check the password and the new key but not the old key. A level
        /// left unselected compares unequal to "0", so it falls into the branch checking all three.
        /// The result is false if either combo is missing.
        /// </summary>
        private bool validate()
        {
            bool validateRes = true;

            if (LevelBack != null && Level != null)
            {
                if (Equals(LevelBack.SelectedValue, "0") && Equals(Level.SelectedValue, "0"))
                {
                    /* 校验 请先移除PWD的设置，默认登录工具后密码框为空，不会为null*/
                    validateRes = validatePWD();
                }
                else if(Equals(LevelBack.SelectedValue, "0") && !Equals(Level.SelectedValue, "0"))
                {
                    // Each check runs into its own variable before combining, so every checked box
                    // gets its border and error mark refreshed in one pass. Chaining the calls
                    // with && would stop at the first failure and leave later boxes stale.
                    bool pwdRes = validatePWD();
                    bool keyRes = validateKey();

                    validateRes = pwdRes && keyRes; 
                }
                else if(!Equals(LevelBack.SelectedValue, "0") && Equals(Level.SelectedValue, "0"))
                {
                    bool pwdRes = validatePWD();
                    bool oldkeyRes = validateOldKey();

                    validateRes = pwdRes && oldkeyRes;
                }
                else
                {
                    bool pwdRes = validatePWD();
                    bool keyRes = validateKey();
                    bool oldkeyRes = validateOldKey();

                    validateRes = pwdRes && keyRes && oldkeyRes;
                }
            }
            else
            {
                validateRes = false;
            }
            NLogHelper.LogDebug("Encryption validate: "+validateRes.ToString());
            return validateRes;
        }

        /// <summary>
        /// Passes when the password box is non-empty and holds only ASCII letters, digits and the
        /// symbols listed in the pattern. For example, "abc_123" passes and "abc 123" fails on the
        /// space. The match goes through IsTryMatch with a one-second timeout. Each failure shows a
        /// one-pixel red border and the error mark, and success restores the default border.
        /// </summary>
        private bool validatePWD()
        {
            if (PasswordImageBoxPWD2 == null)
            {
                PasswordImageBoxPWD2Error.Visibility = Visibility.Visible;
                return false;
            }
            if (!String.IsNullOrEmpty(PasswordImageBoxPWD2.Password) && PasswordImageBoxPWD2.Password.Length > 0)
            {
                PasswordImageBoxPWD2.BorderThickness = new Thickness(0);
                PasswordImageBoxPWD2.BorderBrush = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("DefaultForeground", null);
                PasswordImageBoxPWD2Error.Visibility = Visibility.Hidden;
            }
            else
            {
                PasswordImageBoxPWD2.BorderThickness = new Thickness(1);
                PasswordImageBoxPWD2.BorderBrush = Brushes.Red;

                PasswordImageBoxPWD2Error.Visibility = Visibility.Visible;

                return false;
            }

            if (!Brireria.Base.Utils.Helper.RegexExtension.IsTryMatch(new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9~!@#$%^&*\\-_+=]+$", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1)), PasswordImageBoxPWD2.Password))
            {
                PasswordImageBoxPWD2.BorderThickness = new Thickness(1);
                PasswordImageBoxPWD2.BorderBrush = Brushes.Red;
                PasswordImageBoxPWD2Error.Visibility = Visibility.Visible;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires exactly 8 characters of any kind, with no character pattern. For example,
        /// "abcd1234" passes, while a 7- or 9-character key fails and turns the box red.
        /// </summary>
        private bool validateKey()
        {
            if (PasswordImageBoxPWD == null)
            {
                PasswordImageBoxPWDError.Visibility = Visibility.Visible;
                return false;
            }
            if (!String.IsNullOrEmpty(PasswordImageBoxPWD.Password) && PasswordImageBoxPWD.Password.Length == 8)
            {
                PasswordImageBoxPWD.BorderThickness = new Thickness(0);
                PasswordImageBoxPWD.BorderBrush = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("DefaultForeground", null);
                PasswordImageBoxPWDError.Visibility = Visibility.Hidden;
                return true;
            }
            else
            {
                PasswordImageBoxPWD.BorderThickness = new Thickness(1);
                PasswordImageBoxPWD.BorderBrush = Brushes.Red;
                PasswordImageBoxPWDError.Visibility = Visibility.Visible;
                return false;
            }
        }

        /// <summary>
        /// Applies the same 8-character rule as validateKey to the old-key box and its own error
        /// mark.
        /// </summary>
        private bool validateOldKey()
        {
            if (PasswordImageBoxPWDold == null)
            {
                PasswordImageBoxPWDoldError.Visibility = Visibility.Visible;
                return false;
            }
            if (!String.IsNullOrEmpty(PasswordImageBoxPWDold.Password) && PasswordImageBoxPWDold.Password.Length == 8)
            {
                PasswordImageBoxPWDold.BorderThickness = new Thickness(0);
                PasswordImageBoxPWDold.BorderBrush = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>("DefaultForeground", null);
                PasswordImageBoxPWDoldError.Visibility = Visibility.Hidden;
                return true;

            }
            else
            {
                PasswordImageBoxPWDold.BorderThickness = new Thickness(1);
                PasswordImageBoxPWDold.BorderBrush = Brushes.Red;
                PasswordImageBoxPWDoldError.Visibility = Visibility.Visible;
                return false;
            }
        }
    }
}
