/*
 * Runs the intercom screen for one room. It shows a card per member, drives push-to-talk and open
 * mic, and keeps each remote peer muted or heard according to the talk and listen selectors.
 * Signaling events arrive on handlers that update the cards and buttons through the Dispatcher and
 * create, answer or close WebRtc peers. Selector clicks rebuild AppState's target and listen lists
 * from the gold-styled buttons. UpdateMuteAndNotify then publishes the talk targets, and
 * EvaluatePeerMute applies the listen rule per peer. AppState outlives the window, so
 * InitializeAsync resets its per-room fields on Loaded, and Closed removes every handler this
 * window attached.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LordaTec.Helpers;
using LordaTec.Models;
using LordaTec.Services;
using Newtonsoft.Json.Linq;

namespace LordaTec
{
    public partial class IntercomWindow : Window
    {
        /// <summary>
        /// View model for one member card in the grid. It raises PropertyChanged so the bound card
        /// redraws when Talking flips.
        /// </summary>
        public class UserCardVM : INotifyPropertyChanged
        {
            private bool _talking;
            public string Id         { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Role       { get; set; } = "";
            /// <summary>Verdadero si este usuario es el usuario local.</summary>
            public bool IsMe         { get; set; }
            /// <summary>
            /// Exact matches are checked before prefix matches, so "Director" and "Audio Programa"
            /// win first. A role such as "Talento 2" gets the microphone icon, and any unmatched
            /// role, including the empty default, gets the camera icon.
            /// </summary>
            public string Icon =>
                Role == "Director"       ? "🎧" :
                Role == "Audio Programa" ? "📺" :
                Role.StartsWith("Productor") ? "👤" :
                Role.StartsWith("Talento") ? "🎙" : "📹";
            public bool Talking
            {
                get => _talking;
                // BorderColor is computed from Talking and has no setter of its own, so without
                // the second notification the gold border would not follow. Both notifications
                // fire even when the value does not change.
                set { _talking = value; OnChanged(); OnChanged(nameof(BorderColor)); }
            }
            public Brush BorderColor =>
                Talking ? Brushes.Gold : Brushes.Transparent;

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name, so the Talking setter's bare
            /// OnChanged() reports "Talking".
            /// </summary>
            private void OnChanged([CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        /// <summary>
        /// Bound to UsersGrid. After InitializeAsync, index 0 is the local member's card. The
        /// signaling handlers change it only through the Dispatcher.
        /// </summary>
        private readonly ObservableCollection<UserCardVM> _users = new();
        private readonly GlobalHotkey _pttHotkey;

        public IntercomWindow()
        {
            InitializeComponent();
            DarkTitleBar.Apply(this);

            // The collection is bound before Loaded, so cards added later by the handlers appear
            // without rebinding.
            UsersGrid.ItemsSource = _users;

            // Initialization waits for Loaded so that the named controls and XAML resources, such
            // as GoldButton, exist when the buttons are built.
            Loaded += async (_, _) => await InitializeAsync();

            // F9 keys the mic even while another program (the switcher software) has focus.
            _pttHotkey = new GlobalHotkey(this, 0x78);
            // The hotkey, the space bar and the PTT button all end in the same StartPtt and
            // StopPtt pair. The IsPttActive guard there keeps overlapping presses from sending
            // twice.
            _pttHotkey.Pressed  += StartPtt;
            _pttHotkey.Released += StopPtt;

            // Leave_Click already closes the peers and stops keep-alive before calling Close, so
            // on that path these calls run a second time.
            Closing += (_, _) =>
            {
                AppState.Instance.WebRtc.CloseAll();
                AppState.Instance.KeepAlive.Stop();
                _pttHotkey.Dispose();
            };

            PreviewKeyDown += (_, e) =>
            {
                // A focused TextBox keeps space for typing. Auto-repeat events are skipped so a
                // held key does not resend, and Handled keeps space from also clicking a focused
                // button.
                if (e.Key == System.Windows.Input.Key.Space
                    && !e.IsRepeat
                    && System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
                {
                    StartPtt(); e.Handled = true;
                }
            };
            PreviewKeyUp += (_, e) =>
            {
                // No repeat check is needed here, because a released key raises a single key-up.
                if (e.Key == System.Windows.Input.Key.Space
                    && System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.TextBox)
                {
                    StopPtt(); e.Handled = true;
                }
            };
        }

        // ── Initialization ───────────────────────────────────────────────
        private async Task InitializeAsync()
        {
            var state = AppState.Instance;
            RoomCodeText.Text  = $"SALA: {state.MyRoomCode}";
            MyRoleText.Text    = $"{state.MyName} ({state.MyRole})";
            // Only the Director role sees the tally configuration button.
            TallyConfigBtn.Visibility = state.MyRole == "Director"
                ? Visibility.Visible : Visibility.Collapsed;

            // Cargar dispositivos elegidos y reconstruir audio con ellos.
            await state.WebRtc.InitializeAudioAsync(state.CurrentMicId, state.CurrentSpeakerId);
            // Runs after audio is rebuilt. Setting SelectedValue inside can raise
            // MicSelect_Changed and SpeakerSelect_Changed, which rebuild audio again with the same
            // ids.
            RefreshDeviceLists();

            // Refrescar dropdowns cuando un dispositivo se conecte/desconecte
            Action onDevicesChanged = () => Dispatcher.Invoke(RefreshDeviceLists);
            state.Audio.OnDevicesChanged += onDevicesChanged;
            // The named delegate is kept so that this exact instance can be removed when the
            // window closes.
            Closed += (_, _) => state.Audio.OnDevicesChanged -= onDevicesChanged;

            // Bind signaling events
            WireSignalingEvents();

            // Each selector starts with a single active ALL button, so ActiveIdsIn returns ["ALL"]
            // for both panels right below.
            AddTargetButton("ALL", "A TODOS", active: true);
            AddListenButton("ALL", "A TODOS", active: true);
            // AppState outlives the window: after Salir and a new join, the last room's talk and
            // listen choices and open mic would otherwise stay in force behind these fresh controls.
            state.TalkingTargets   = ActiveIdsIn(TalkButtons);
            state.ListeningSources = ActiveIdsIn(ListenButtons);
            state.IsOpenMic = false;
            // The mic starts muted. Only PTT or open mic unmutes it, through UpdateMuteAndNotify.
            state.WebRtc.SetLocalMuted(true);
            // Self-card en la grilla para marcar qué micro te representa
            _users.Insert(0, new UserCardVM
            {
                Id = state.MySocketId, DisplayName = $"{state.MyName} (TÚ)",
                Role = state.MyRole, IsMe = true
            });

            // Starts keep-alive without sleep prevention. WakeLock_Changed restarts it with
            // preventSleep true or false.
            state.KeepAlive.Start(false);
        }

        /// <summary>
        /// Each handler is stored in a local so the Closed handler can unsubscribe the same
        /// delegate instance.
        /// </summary>
        private void WireSignalingEvents()
        {
            var sig = AppState.Instance.Signaling;
            var rtc = AppState.Instance.WebRtc;

            // Members already in the room get a card, a peer and an offer from this client.
            // Members who join later are handled by onUserJoined, which creates the peer without
            // an offer.
            Action<System.Collections.Generic.Dictionary<string, UserInfo>> onCurrentUsers = async users =>
            {
                foreach (var (id, info) in users)
                {
                    // The card is added before the peer exists, so a talking-target update for
                    // this id finds its card.
                    await Dispatcher.InvokeAsync(() =>
                        AddRemoteUser(id, info.Name, info.Role));
                    // Crear peer y enviar offer a cada usuario existente
                    rtc.CreatePeerConnection(id, info.Name, info.Role,
                        (peerId, candidate) => sig.SendIceCandidate(peerId, candidate));
                    // Offers are awaited one member at a time, so peers are negotiated in
                    // sequence.
                    var offer = await rtc.CreateOfferAsync(id);
                    await sig.SendOffer(id, new { type = "offer", sdp = offer });

                    // Aplicar estado de talking si este usuario ya estaba hablando
                    // cuando nos conectamos (talkingTargets de current-users).
                    if (info.TalkingTargets is { Count: > 0 })
                    {
                        // LastTargets is filled here so that EvaluatePeerMute can apply the
                        // current-users state before any talking-target event arrives.
                        var peer = rtc.GetAllPeers().FirstOrDefault(p => p.PeerId == id);
                        if (peer != null) peer.LastTargets =
                            new System.Collections.Generic.List<string>(info.TalkingTargets);
                        LordaTec.Helpers.Logger.Log("Intercom",
                            $"current-users: {info.Name} ya estaba hablando con targets=[{string.Join(",", info.TalkingTargets)}]");
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // A member already talking to ALL or to this client lights up. Targets
                            // naming only other members leave the card unlit.
                            bool lit = info.TalkingTargets.Contains("ALL")
                                    || info.TalkingTargets.Contains(AppState.Instance.MySocketId);
                            var card = _users.FirstOrDefault(u => u.Id == id);
                            if (card != null) card.Talking = lit;
                            EvaluatePeerMute(id);
                        });
                    }
                }
            };

            Action<string, string, string> onUserJoined = (id, name, role) =>
            {
                // Dispatcher.Invoke es SÍNCRONO e idempotente: AddRemoteUser ya
                // ejecutó en este punto antes de que CreatePeerConnection
                // arranque su async chain — el peer que se crea acá pertenece
                // ya a una card existente, así que no hay carrera.
                Dispatcher.Invoke(() => AddRemoteUser(id, name, role));
                // No offer is sent to a newcomer. The newcomer offers from its own current-users
                // list, and onOffer answers it.
                rtc.CreatePeerConnection(id, name, role,
                    (peerId, candidate) => sig.SendIceCandidate(peerId, candidate));
            };

            Action<string> onUserLeft = id =>
            {
                // Removes the card and the member's talk and listen buttons on the UI thread. The
                // peer is then closed outside the Dispatcher call.
                Dispatcher.Invoke(() =>
                {
                    var card = _users.FirstOrDefault(u => u.Id == id);
                    if (card != null) _users.Remove(card);
                    RemoveTargetButton(id);
                });
                rtc.ClosePeer(id);
            };

            Action<string, JObject> onOffer = async (id, offer) =>
            {
                // The answer goes back to the same id that sent the offer.
                var answer = await rtc.HandleOfferAsync(id, offer);
                await sig.SendAnswer(id, new { type = "answer", sdp = answer });
            };

            // ── Tally Light ──
            Action<System.Collections.Generic.List<string>, System.Collections.Generic.List<string>> onTallyState = (activeRoles, previewRoles) =>
            {
                // Active takes precedence over preview. A role listed in both gets the active
                // color, and a role in neither clears the border.
                Dispatcher.Invoke(() =>
                {
                    var myRole = AppState.Instance.MyRole;

                    if (activeRoles.Contains(myRole))
                    {
                        TallyBorder.BorderBrush     = new SolidColorBrush(Color.FromRgb(0xe7, 0x4c, 0x3c));
                    }
                    else if (previewRoles.Contains(myRole))
                    {
                        TallyBorder.BorderBrush     = new SolidColorBrush(Color.FromRgb(0x27, 0xae, 0x60));
                    }
                    else
                    {
                        TallyBorder.BorderBrush     = Brushes.Transparent;
                    }
                });
            };

            // ── Talking target ──
            Action<string, string, System.Collections.Generic.List<string>> onTalkingTarget = (senderId, senderName, targets) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The targets are copied, so the peer keeps its own list regardless of what
                    // happens to the event's list.
                    var peer = rtc.GetAllPeers().FirstOrDefault(p => p.PeerId == senderId);
                    if (peer != null)
                        peer.LastTargets = new System.Collections.Generic.List<string>(targets);

                    // An empty list means the sender stopped talking. For example, ["ALL"] lights
                    // the card, while ["someOtherId"] leaves it unlit, and EvaluatePeerMute then
                    // mutes that peer.
                    bool lit = targets.Count > 0 && (targets.Contains("ALL") ||
                        targets.Contains(AppState.Instance.MySocketId));
                    var card = _users.FirstOrDefault(u => u.Id == senderId);
                    if (card != null) card.Talking = lit;

                    EvaluatePeerMute(senderId);
                });
            };

            sig.OnCurrentUsers += onCurrentUsers;
            sig.OnUserJoined += onUserJoined;
            sig.OnUserLeft += onUserLeft;
            sig.OnWebRtcOffer += onOffer;
            // The method groups produce delegates that compare equal by target and method, so the
            // matching -= below removes them.
            sig.OnWebRtcAnswer += rtc.HandleAnswer;
            sig.OnWebRtcIceCandidate += rtc.HandleIceCandidate;
            sig.OnTallyState += onTallyState;
            sig.OnUserTalkingTarget += onTalkingTarget;
            // The services outlive this window; after Salir and a new join, a closed window's
            // handlers would otherwise build a second peer for every member.
            Closed += (_, _) =>
            {
                sig.OnCurrentUsers -= onCurrentUsers;
                sig.OnUserJoined -= onUserJoined;
                sig.OnUserLeft -= onUserLeft;
                sig.OnWebRtcOffer -= onOffer;
                sig.OnWebRtcAnswer -= rtc.HandleAnswer;
                sig.OnWebRtcIceCandidate -= rtc.HandleIceCandidate;
                sig.OnTallyState -= onTallyState;
                sig.OnUserTalkingTarget -= onTalkingTarget;
                // Removed in case program audio is still broadcasting at close. Removing a handler
                // that is not attached does nothing.
                AppState.Instance.AudioPrograma.OnStatusChange -= AudioProgramaStatusHandler;
            };
        }

        /// <summary>
        /// Duplicate ids are ignored, so overlapping current-users and user-joined events for one
        /// member leave a single card. The button helpers also skip an existing Tag.
        /// </summary>
        private void AddRemoteUser(string id, string name, string role)
        {
            if (_users.Any(u => u.Id == id)) return;
            _users.Add(new UserCardVM { Id = id, DisplayName = name, Role = role });
            AddTargetButton(id, name);
            AddListenButton(id, name);
        }

        // ── Lógica de escucha por peer ──
        /// <summary>
        /// EXCEPCIÓN: "Audio Programa" se silencia siempre que el interruptor
        /// de mute de Audio Programa esté activo; si no, sigue la regla del
        /// selector "Escuchar".
        /// </summary>
        private void EvaluatePeerMute(string peerId)
        {
            var rtc  = AppState.Instance.WebRtc;
            var peer = rtc.GetAllPeers().FirstOrDefault(p => p.PeerId == peerId);
            // Ids with no peer yet are skipped. They are evaluated on a later event once the peer
            // exists.
            if (peer == null) return;

            // The program-audio switch is checked first, so it overrides any listen selection for
            // that role.
            if (peer.PeerRole == "Audio Programa" && IsAudioProgramaMuted)
            {
                rtc.SetRemoteMuted(peerId, true);
                return;
            }

            // A peer is heard while its latest targets include ALL or this client, and when ALL
            // is selected or its socket id is in the listen list. Otherwise it is muted, since
            // every member's audio reaches every peer, addressed or not.
            bool talksToMe = peer.LastTargets.Contains("ALL")
                          || peer.LastTargets.Contains(AppState.Instance.MySocketId);
            // For example, peer A has LastTargets ["ALL"] and ListeningSources is ["B"]. talksToMe
            // is true but shouldListen is false, so A stays muted.
            bool shouldListen = talksToMe
                             && (AppState.Instance.ListeningSources.Contains("ALL")
                                 || AppState.Instance.ListeningSources.Contains(peerId));
            rtc.SetRemoteMuted(peerId, !shouldListen);
        }

        private void ReEvaluateAllPeers()
        {
            // Used whenever the listen list or the program-audio mute switch changes. Every peer
            // is recomputed, not only the one affected.
            foreach (var peer in AppState.Instance.WebRtc.GetAllPeers())
                EvaluatePeerMute(peer.PeerId);
        }

        // ── Device refresh ───────────────────────────────────────────────
        private void RefreshDeviceLists()
        {
            var audio = AppState.Instance.Audio;
            var state = AppState.Instance;
            var mics     = audio.GetMicrophones();
            var speakers = audio.GetSpeakers();

            // Preferir el dispositivo que el usuario eligió anteriormente.
            // Sólo si nunca eligió, caer al dispositivo por defecto.
            string micToUse = state.CurrentMicId ?? audio.GetDefaultMicId();
            string outToUse = state.CurrentSpeakerId ?? audio.GetDefaultSpeakerId();

            // Preservar selección del dropdown de captura si ya existía
            string? prevCapture = VmixCaptureSelect?.SelectedValue as string;

            MicSelect.ItemsSource     = mics;
            SpeakerSelect.ItemsSource = speakers;
            if (VmixCaptureSelect is not null)
            {
                // The capture list gets its own copy of the microphone list rather than sharing
                // the instance bound to MicSelect.
                VmixCaptureSelect.ItemsSource = new System.Collections.Generic.List<AudioService.AudioDevice>(mics);
                // The first capture device whose name contains "CABLE" or "VB-Audio", in any case,
                // counts as the virtual cable.
                var vbCable = mics.FirstOrDefault(m =>
                    m.Name.Contains("CABLE", StringComparison.OrdinalIgnoreCase) ||
                    m.Name.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase));
                // The cable is auto-selected only when nothing was chosen before. An earlier pick
                // is restored even if a cable is present. With no cable and no earlier pick,
                // nothing is selected.
                if (vbCable != null && string.IsNullOrEmpty(prevCapture))
                {
                    VmixCaptureSelect.SelectedValue = vbCable.Id;
                    if (AudioProgramaStatus is not null)
                        AudioProgramaStatus.Text = "VB-Cable detectado ✓";
                }
                else if (!string.IsNullOrEmpty(prevCapture))
                {
                    VmixCaptureSelect.SelectedValue = prevCapture;
                }
                // This warning replaces any earlier status text whenever no cable is found in this
                // refresh.
                if (vbCable == null && AudioProgramaStatus is not null)
                {
                    AudioProgramaStatus.Text = "⚠ VB-Cable no instalado";
                }
            }

            // Applied after ItemsSource, so the ids can match items in the new lists.
            MicSelect.SelectedValue     = micToUse;
            SpeakerSelect.SelectedValue = outToUse;
        }

        private async void MicSelect_Changed(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A null SelectedValue, as when the list is being replaced, is ignored. The id is
            // stored before the rebuild, so later rebuilds reuse it.
            if (MicSelect.SelectedValue is string id)
            {
                AppState.Instance.CurrentMicId = id;
                // Reconstruir el audio con el nuevo micrófono.
                await AppState.Instance.WebRtc.InitializeAudioAsync(
                    id, AppState.Instance.CurrentSpeakerId);
            }
        }

        private async void SpeakerSelect_Changed(object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (SpeakerSelect.SelectedValue is string id)
            {
                // The chosen speaker is stored first, so Reconnect_Click and later rebuilds use it
                // too.
                AppState.Instance.CurrentSpeakerId = id;
                // Reconstruir el audio con la nueva salida para que el
                // dispositivo quede persistido y aplicado.
                await AppState.Instance.WebRtc.InitializeAudioAsync(
                    AppState.Instance.CurrentMicId, id);
            }
        }

        // ── PTT ──────────────────────────────────────────────────────────
        private void Ptt_Down(object sender, System.Windows.Input.MouseButtonEventArgs e) => StartPtt();
        private void Ptt_Up(object sender, System.Windows.Input.MouseEventArgs e) => StopPtt();

        private async void StartPtt()
        {
            // Open mic already transmits, so PTT is ignored. A second press while already active
            // is also ignored, so mouse, space and hotkey never double-send.
            if (OpenMicSwitch.IsChecked == true) return;
            if (AppState.Instance.IsPttActive) return;
            AppState.Instance.IsPttActive = true;
            await UpdateMuteAndNotify();
        }

        private async void StopPtt()
        {
            // A release without a matching start does nothing.
            if (!AppState.Instance.IsPttActive) return;
            AppState.Instance.IsPttActive = false;
            await UpdateMuteAndNotify();
        }

        private async void OpenMic_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            AppState.Instance.IsOpenMic = OpenMicSwitch.IsChecked == true;
            PttBtn.Content = AppState.Instance.IsOpenMic
                ? "MICRÓFONO ABIERTO" : "MANTENER PARA HABLAR (Espacio)";
            // The PTT button is disabled while the mic is open, since StartPtt would ignore it
            // anyway.
            PttBtn.IsEnabled = !AppState.Instance.IsOpenMic;
            await UpdateMuteAndNotify();
        }

        private async Task UpdateMuteAndNotify()
        {
            // For example, with PTT held and TalkingTargets ["ALL"], the mic is unmuted and
            // ["ALL"] is sent. On release, the mic is muted and an empty list is sent, which other
            // clients read as having stopped talking.
            bool talking = AppState.Instance.IsOpenMic || AppState.Instance.IsPttActive;
            AppState.Instance.WebRtc.SetLocalMuted(!talking);

            var myCard = _users.FirstOrDefault(u => u.IsMe);
            // Only the local card's border is updated here. Remote cards change through
            // onTalkingTarget.
            if (myCard != null) myCard.Talking = talking;

            var targets = talking ? AppState.Instance.TalkingTargets : new System.Collections.Generic.List<string>();
            await AppState.Instance.Signaling.SendTalkingTarget(
                AppState.Instance.MyRoomCode,
                targets);
        }

        // ── Selectors panel toggle ───────────────────────────────────────
        private void ToggleSelectors_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectorsPanel.Visibility == System.Windows.Visibility.Visible)
            {
                SelectorsPanel.Visibility = System.Windows.Visibility.Collapsed;
                SelectorsToggleBtn.Content = "🎤 Hablar a / 🎧 Escuchar a  ▼";
            }
            else
            {
                SelectorsPanel.Visibility = System.Windows.Visibility.Visible;
                SelectorsToggleBtn.Content = "🎤 Hablar a / 🎧 Escuchar a  ▲";
            }
        }

        // ── Audio Programa broadcast ─────────────────────────────────────
        private async void SendAudioPrograma_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing happens until both controls are set.
            if (VmixCaptureSelect is null || SendAudioProgramaSwitch is null) return;
            if (SendAudioProgramaSwitch.IsChecked == true)
            {
                var deviceId = VmixCaptureSelect.SelectedValue as string;
                if (string.IsNullOrEmpty(deviceId))
                {
                    // Without a capture device, the switch is turned back off and nothing is
                    // started.
                    SendAudioProgramaSwitch.IsChecked = false;
                    AudioProgramaStatus.Text = "Elegí dispositivo primero";
                    return;
                }
                AudioProgramaStatus.Text = "Iniciando...";
                // The device list is locked while broadcasting so the capture source cannot change
                // mid-stream.
                VmixCaptureSelect.IsEnabled = false;
                // The handler is attached before StartAsync so that status messages raised during
                // startup are shown.
                AppState.Instance.AudioPrograma.OnStatusChange += AudioProgramaStatusHandler;
                await AppState.Instance.AudioPrograma.StartAsync(
                    AppState.Instance.ServerUrl,
                    AppState.Instance.MyRoomCode,
                    deviceId);
            }
            else
            {
                // The stop branch unlocks the list, clears the status and detaches the handler
                // attached when the broadcast started.
                await AppState.Instance.AudioPrograma.StopAsync();
                VmixCaptureSelect.IsEnabled = true;
                AudioProgramaStatus.Text   = "";
                AppState.Instance.AudioPrograma.OnStatusChange -= AudioProgramaStatusHandler;
            }
        }

        private void AudioProgramaStatusHandler(string status)
        {
            // Status text goes through the Dispatcher because it changes a control.
            Dispatcher.Invoke(() => AudioProgramaStatus.Text = status);
        }

        private void MuteAudioPrograma_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            ReEvaluateAllPeers();
        }

        /// <summary>
        /// The switch is read live, so EvaluatePeerMute always sees its current state. An unset
        /// control counts as not muted.
        /// </summary>
        private bool IsAudioProgramaMuted => MuteAudioProgramaSwitch?.IsChecked == true;

        private void WakeLock_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Either case calls Start, only with a different preventSleep value. Nothing here
            // calls Stop.
            if (WakeLockSwitch.IsChecked == true)
                AppState.Instance.KeepAlive.Start(preventSleep: true);
            else
                AppState.Instance.KeepAlive.Start(preventSleep: false);
        }

        // ── Selector buttons ─────────────────────────────────────────────
        private System.Windows.Style GoldStyle => (System.Windows.Style)FindResource("GoldButton");
        private System.Windows.Style SecStyle  => (System.Windows.Style)FindResource("SecondaryButton");
        /// <summary>
        /// The Tag holds "ALL" or a member's socket id. The style is the only record of selection:
        /// ActiveIdsIn treats gold as active.
        /// </summary>
        private Button MakeBtn(string id, string label, bool active) => new()
        {
            Content = label, Tag = id, Margin = new System.Windows.Thickness(3),
            Padding = new System.Windows.Thickness(12, 6, 12, 6), FontSize = 12,
            Style   = active ? GoldStyle : SecStyle
        };

        /// <summary>
        /// Clicking ALL leaves only ALL active. Clicking a member turns ALL off and toggles that
        /// member. If no member stays active, ALL comes back on. For example, starting with ALL,
        /// click B and only B is active, then click B again and only ALL is active.
        /// </summary>
        private void ToggleInSelector(WrapPanel panel, Button clickedBtn)
        {
            if ((string)clickedBtn.Tag == "ALL")
            {
                foreach (Button other in panel.Children)
                    other.Style = (string)other.Tag == "ALL" ? GoldStyle : SecStyle;
            }
            else
            {
                var allBtn = panel.Children.OfType<Button>()
                    .FirstOrDefault(b => (string)b.Tag == "ALL");
                if (allBtn != null) allBtn.Style = SecStyle;

                // Styles are compared by reference, which relies on FindResource returning the
                // same Style instance each time. A gold button here turns secondary.
                bool goingActive = clickedBtn.Style == GoldStyle;
                clickedBtn.Style = goingActive ? SecStyle : GoldStyle;

                bool anyOtherActive = panel.Children.OfType<Button>()
                    .Any(b => b.Style == GoldStyle && (string)b.Tag != "ALL");
                if (!anyOtherActive && allBtn != null)
                    allBtn.Style = GoldStyle;
            }
        }

        /// <summary>
        /// Returns the active tags in panel order. Because of the rules in ToggleInSelector, the
        /// list is either ["ALL"] alone or one or more member ids.
        /// </summary>
        private System.Collections.Generic.List<string> ActiveIdsIn(WrapPanel panel) =>
            panel.Children.OfType<Button>()
                 .Where(b => b.Style == GoldStyle)
                 .Select(b => (string)b.Tag)
                 .ToList();

        // ── Talk target buttons ──────────────────────────────────────────
        private void AddTargetButton(string id, string label, bool active = false)
        {
            // A second call for the same id adds nothing, which also keeps the ALL button unique.
            if (TalkButtons.Children.OfType<Button>().Any(b => (string)b.Tag == id)) return;
            var btn = MakeBtn(id, label, active);
            btn.Click += TalkBtn_Click;
            TalkButtons.Children.Add(btn);
        }

        private void RemoveTargetButton(string id)
        {
            var talkBtn = TalkButtons.Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag == id);
            if (talkBtn != null) TalkButtons.Children.Remove(talkBtn);

            // Removing the last active specific button would leave the selector empty, so ALL is
            // switched back on to keep the at-least-one rule. AppState's target and listen lists
            // are rebuilt from the buttons below, so neither keeps only the member who left.
            var anyOtherActive = TalkButtons.Children.OfType<Button>()
                .Any(b => b.Style == GoldStyle && (string)b.Tag != "ALL");
            if (!anyOtherActive)
            {
                var allTalkBtn = TalkButtons.Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag == "ALL");
                if (allTalkBtn != null) allTalkBtn.Style = GoldStyle;
            }

            var listenBtn = ListenButtons.Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag == id);
            if (listenBtn != null) ListenButtons.Children.Remove(listenBtn);

            var anyOtherListenActive = ListenButtons.Children.OfType<Button>()
                .Any(b => b.Style == GoldStyle && (string)b.Tag != "ALL");
            if (!anyOtherListenActive)
            {
                var allListenBtn = ListenButtons.Children.OfType<Button>().FirstOrDefault(b => (string)b.Tag == "ALL");
                if (allListenBtn != null) allListenBtn.Style = GoldStyle;
            }

            AppState.Instance.TalkingTargets = ActiveIdsIn(TalkButtons);
            AppState.Instance.ListeningSources = ActiveIdsIn(ListenButtons);
            // As in TalkBtn_Click, the rebuilt target list goes out at once while talking.
            if (AppState.Instance.IsPttActive || AppState.Instance.IsOpenMic)
                _ = UpdateMuteAndNotify();
            // Removing the member can turn listening back to ALL. For example, a client listening
            // only to B hears every peer that addresses it once B leaves.
            ReEvaluateAllPeers();
        }

        private async void TalkBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = (Button)sender;
            ToggleInSelector(TalkButtons, btn);

            // Talk targets only shape outgoing audio, so no peer is re-evaluated. When not
            // talking, the new list goes out with the next PTT press.
            AppState.Instance.TalkingTargets = ActiveIdsIn(TalkButtons);

            if (AppState.Instance.IsPttActive || AppState.Instance.IsOpenMic)
                await UpdateMuteAndNotify();
        }

        // ── Listen target buttons (Escuchar a) ───────────────────────────
        private void AddListenButton(string id, string label, bool active = false)
        {
            // A duplicate id is skipped, just as with talk buttons.
            if (ListenButtons.Children.OfType<Button>().Any(b => (string)b.Tag == id)) return;
            var btn = MakeBtn(id, label, active);
            btn.Click += ListenBtn_Click;
            ListenButtons.Children.Add(btn);
        }

        private void ListenBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var btn = (Button)sender;
            ToggleInSelector(ListenButtons, btn);

            // The listen list is rebuilt from the buttons, then every peer's mute is recomputed
            // against it.
            AppState.Instance.ListeningSources = ActiveIdsIn(ListenButtons);
            ReEvaluateAllPeers();
        }

        // ── Footer ───────────────────────────────────────────────────────
        private void TallyConfig_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens modally, owned by this window.
            new TallyConfigWindow { Owner = this }.ShowDialog();
        }

        private async void Reconnect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Every peer is closed before signaling reconnects. Members then reappear through
            // current-users, which recreates their peers.
            AppState.Instance.WebRtc.CloseAll();
            // CloseAll also stops capture and playback, so they start again on the chosen devices.
            await AppState.Instance.WebRtc.InitializeAudioAsync(AppState.Instance.CurrentMicId, AppState.Instance.CurrentSpeakerId);
            // Reconnect is awaited before the socket id is read, so the id belongs to the new
            // connection.
            await AppState.Instance.Signaling.Reconnect();
            // The server gives the new connection a new id, which talk addressed to this member uses.
            AppState.Instance.MySocketId = AppState.Instance.Signaling.SocketId;
            await AppState.Instance.Signaling.JoinRoom(
                AppState.Instance.MyName, AppState.Instance.MyRole, AppState.Instance.MyRoomCode);
            // The server takes a joining member as silent, so an open mic would go unheard.
            if (AppState.Instance.IsPttActive || AppState.Instance.IsOpenMic)
                await UpdateMuteAndNotify();
        }

        /// <summary>
        /// Peers, program audio, signaling and keep-alive are stopped in that order. The login
        /// window is shown and made MainWindow before this window closes, so a window stays open
        /// throughout.
        /// </summary>
        private async void Leave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AppState.Instance.WebRtc.CloseAll();
            // Program audio is a member of its own; without this it stays in the room after Salir.
            await AppState.Instance.AudioPrograma.StopAsync();
            await AppState.Instance.Signaling.Disconnect();
            AppState.Instance.KeepAlive.Stop();
            var login = new LoginWindow();
            System.Windows.Application.Current.MainWindow = login;
            login.Show();
            Close();
        }
    }
}
