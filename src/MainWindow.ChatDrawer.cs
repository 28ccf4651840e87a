/*
 * Runs the chat drawer overlay of the main window. Opening sizes the panel to the window, shows
 * the overlay, slides the panel in from the right and fades in a scrim. Closing slides the panel
 * back out and collapses the overlay only when that animation ends. The open flag, the active tab
 * string and the active DM peer id are fields shared with the rest of the class, and ChatService
 * is told when the drawer opens or closes and which peer is active. The tab methods restyle the
 * two tab pills, pick which of the global view, DM list or DM thread is visible, and then refresh
 * that view.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
namespace SoundyNative;

using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.Web.WebView2.Core;
using Services;

public sealed partial class MainWindow : Window
{
    private void TopBarChat_Click(object sender, RoutedEventArgs e)
    {
        if (_isChatDrawerOpen)
            CloseChatDrawer();
        else
            OpenChatDrawer();
    }

    private void OpenChatDrawer()
    {
        _isChatDrawerOpen = true;
        // Responsive: cap width on narrow windows so drawer doesn't fill entire screen
        if (ChatDrawerPanel is not null)
        {
            // An overlay that has not been laid out yet reports a width of 0, and the panel then
            // falls back to 540.
            double winW = ChatDrawerOverlay?.ActualWidth ?? 0;
            // The width is the window minus 36, kept between 300 and 540. At 800 wide this gives
            // 540, at 500 it gives 464, and at 200 it gives 300.
            ChatDrawerPanel.Width = winW > 0 ? Math.Min(540, Math.Max(300, winW - 36)) : 540;
        }
        // Hide TopBar notification dot when drawer opens
        if (TopBarChatDot is not null) TopBarChatDot.Visibility = Visibility.Collapsed;
        if (ChatDrawerOverlay is not null)
        {
            ChatDrawerOverlay.Visibility = Visibility.Visible;
            // Makes the overlay take input again so taps on the scrim reach
            // ChatDrawerScrim_Tapped.
            ChatDrawerOverlay.IsHitTestVisible = true;
        }
        // Slide in: animate TranslateTransform from +560 to 0
        if (ChatDrawerTrans is not null)
        {
            var storyboard = new Storyboard();
            // The slide starts 20 past the panel width so the panel begins fully off screen. A
            // 464-wide panel starts at X 484, and if there is no panel it starts at 560.
            var slideAnim = new DoubleAnimation
            {
                From = ChatDrawerPanel?.Width + 20 ?? 560,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slideAnim, ChatDrawerTrans);
            Storyboard.SetTargetProperty(slideAnim, "X");
            storyboard.Children.Add(slideAnim);
            storyboard.Begin();
        }
        // Scrim fade-in
        if (ChatDrawerScrim is not null)
        {
            var scrimAnim = new Storyboard();
            var fadeAnim = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(220) };
            Storyboard.SetTarget(fadeAnim, ChatDrawerScrim);
            Storyboard.SetTargetProperty(fadeAnim, "Opacity");
            scrimAnim.Children.Add(fadeAnim);
            scrimAnim.Begin();
        }
        // Restore active tab state
        ChatService.SetDrawerOpen(true, _activeDmPeerId);
        // Any tab value other than "global" restores the DM tab.
        if (_chatActiveTab == "global")
            SwitchToGlobalChatTab();
        else
            SwitchToDmChatTab();
        TxtChatMessage?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
    }

    private void CloseChatDrawer()
    {
        // Repeat calls return here, so ChatService is not told twice and no second slide-out
        // starts.
        if (!_isChatDrawerOpen) return;
        _isChatDrawerOpen = false;
        ChatService.SetDrawerOpen(false, null);
        // Slide out: animate TranslateTransform from 0 to +560
        if (ChatDrawerTrans is not null)
        {
            var storyboard = new Storyboard();
            var slideAnim = new DoubleAnimation
            {
                From = 0,
                To = (ChatDrawerPanel?.Width ?? 540) + 20,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(slideAnim, ChatDrawerTrans);
            Storyboard.SetTargetProperty(slideAnim, "X");
            // The scrim fade shares the slide storyboard, so both run 180 ms and Completed fires
            // once for both.
            var fadeAnim = new DoubleAnimation { From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(180) };
            if (ChatDrawerScrim is not null)
            {
                Storyboard.SetTarget(fadeAnim, ChatDrawerScrim);
                Storyboard.SetTargetProperty(fadeAnim, "Opacity");
                storyboard.Children.Add(fadeAnim);
            }
            // Collapsing waits until the slide ends so the panel stays visible while it moves out.
            storyboard.Completed += (_, _) =>
            {
                // The flag is checked again because the drawer may have been reopened within the
                // 180 ms. Without this check, the old animation would hide a drawer that is open.
                if (!_isChatDrawerOpen && ChatDrawerOverlay is not null) ChatDrawerOverlay.Visibility = Visibility.Collapsed;
            };
            storyboard.Children.Add(slideAnim);
            storyboard.Begin();
        }
        else
        {
            // Without the transform there is no animation, so the overlay is hidden at once and
            // the scrim is not faded.
            if (ChatDrawerOverlay is not null) ChatDrawerOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void ChatDrawerClose_Click(object sender, RoutedEventArgs e) => CloseChatDrawer();
    private void ChatDrawerScrim_Tapped(object sender, TappedRoutedEventArgs e) => CloseChatDrawer();

    private void BtnTabGlobalChat_Click(object sender, RoutedEventArgs e) => SwitchToGlobalChatTab();
    private void BtnTabDmChat_Click(object sender, RoutedEventArgs e) => SwitchToDmChatTab();

    private void SwitchToGlobalChatTab()
    {
        _chatActiveTab = "global";
        // Pill active state: white pill bg, dark text
        if (BtnTabGlobalChat is not null)
            BtnTabGlobalChat.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255));
        if (BtnTabDmChat is not null)
            BtnTabDmChat.Background = new SolidColorBrush(Colors.Transparent);
        if (TxtTabGlobalChat is not null)
        {
            TxtTabGlobalChat.Foreground = new SolidColorBrush(Colors.White);
            TxtTabGlobalChat.FontWeight = FontWeights.Medium;
        }
        if (TxtTabDmChat is not null)
        {
            // The inactive tab label gets a grey colour and normal weight.
            TxtTabDmChat.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 149));
            TxtTabDmChat.FontWeight = FontWeights.Normal;
        }
        // On the global tab the tab strip is always shown and all DM-only parts are hidden,
        // whatever the stored peer is.
        if (ChatTabsPanel is not null) ChatTabsPanel.Visibility = Visibility.Visible;
        if (ChatDmTitlePanel is not null) ChatDmTitlePanel.Visibility = Visibility.Collapsed;
        if (BtnChatDmBack is not null) BtnChatDmBack.Visibility = Visibility.Collapsed;
        if (GlobalChatView is not null) GlobalChatView.Visibility = Visibility.Visible;
        if (DmListView is not null) DmListView.Visibility = Visibility.Collapsed;
        if (DmThreadView is not null) DmThreadView.Visibility = Visibility.Collapsed;
        // Refreshing after the views are switched fills the global view that is now visible.
        UpdateGlobalChatUi();
    }

    private void SwitchToDmChatTab()
    {
        _chatActiveTab = "dm";
        // Pill active state on DM tab
        if (BtnTabDmChat is not null)
            BtnTabDmChat.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 255, 255, 255));
        if (BtnTabGlobalChat is not null)
            BtnTabGlobalChat.Background = new SolidColorBrush(Colors.Transparent);
        if (TxtTabDmChat is not null)
        {
            TxtTabDmChat.Foreground = new SolidColorBrush(Colors.White);
            TxtTabDmChat.FontWeight = FontWeights.Medium;
        }
        if (TxtTabGlobalChat is not null)
        {
            TxtTabGlobalChat.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 142, 142, 149));
            TxtTabGlobalChat.FontWeight = FontWeights.Normal;
        }
        if (GlobalChatView is not null) GlobalChatView.Visibility = Visibility.Collapsed;
        // A stored peer id means a DM thread was open. The thread is reopened, and the tab strip
        // gives way to the peer title and back button.
        if (!string.IsNullOrEmpty(_activeDmPeerId))
        {
            if (ChatTabsPanel is not null) ChatTabsPanel.Visibility = Visibility.Collapsed;
            if (ChatDmTitlePanel is not null) ChatDmTitlePanel.Visibility = Visibility.Visible;
            if (BtnChatDmBack is not null) BtnChatDmBack.Visibility = Visibility.Visible;
            if (DmListView is not null) DmListView.Visibility = Visibility.Collapsed;
            if (DmThreadView is not null) DmThreadView.Visibility = Visibility.Visible;
            UpdateDmThreadUi(_activeDmPeerId);
        }
        else
        {
            if (ChatTabsPanel is not null) ChatTabsPanel.Visibility = Visibility.Visible;
            if (ChatDmTitlePanel is not null) ChatDmTitlePanel.Visibility = Visibility.Collapsed;
            if (BtnChatDmBack is not null) BtnChatDmBack.Visibility = Visibility.Collapsed;
            if (DmListView is not null) DmListView.Visibility = Visibility.Visible;
            if (DmThreadView is not null) DmThreadView.Visibility = Visibility.Collapsed;
            // With no peer, the conversation list is shown and refreshed instead.
            UpdateDmConversationsUi();
        }
    }

    private void BtnChatDmBack_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the peer here makes the SwitchToDmChatTab call below take the list branch and
        // not reopen the thread.
        _activeDmPeerId = null;
        _activeDmPeerName = null;
        // ChatService gets the cleared peer too, so it no longer treats that conversation as the
        // one open.
        ChatService.SetActiveDmPeer(null);
        SwitchToDmChatTab();
    }
}
