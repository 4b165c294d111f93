// Tests of the hotkey job: HotkeyMachine's press events decided by TriggerLogic, joined the way
// HotkeyService (the hook and the arm timer) and ReplyLoop (the phase each command leads to) join them.
using ZalriRa.Core;
using static ZalriRa.Core.TriggerLogic;

namespace ZalriRa.Tests;

public class HotkeyTests
{
    sealed class Session
    {
        readonly HotkeyMachine _machine = new();
        Phase _phase = Phase.IdlePhase;
        ulong? _consumed;
        ulong _armed;
        public readonly List<Command> Commands = [];

        public Session()
        {
            _machine.ScheduleArm += (_, press) => _armed = press;
            _machine.Emitted += e =>
            {
                var command = CommandFor(e, _phase, _consumed);
                if (command is Command.None) return;
                Commands.Add(command);
                if (command is Command.Finish { Press: { } press }) _consumed = press;
                _phase = command switch
                {
                    Command.StartHold h => new Phase.Listening(ListenMode.Hold, h.Press),
                    Command.StartHandsFree f => new Phase.Listening(ListenMode.HandsFree, f.Press),
                    Command.SwitchToHandsFree => new Phase.Listening(ListenMode.HandsFree, null),
                    Command.Finish => Phase.BusyPhase,
                    _ => Phase.IdlePhase,
                };
            };
        }

        public void Key(int vk, bool up, double time) => _machine.Handle(new KeyInput(vk, 0, up, false, true, time));

        /// <summary>Right Alt (the default hotkey) pressed and released; held past the arm delay when armed.</summary>
        public void Press(double down, double up, bool armed = false)
        {
            Key(Vk.VK_RMENU, false, down);
            if (armed) _machine.ArmElapsed(_armed);
            Key(Vk.VK_RMENU, true, up);
        }
    }

    [Fact]
    public void A_hold_starts_listening_and_its_release_finishes()
    {
        var session = new Session();
        session.Press(0, 1.5, armed: true);
        Assert.Equal([new Command.StartHold(1), new Command.Finish(null)], session.Commands);
    }

    [Fact]
    public void A_tap_latches_hands_free_and_the_next_tap_finishes()
    {
        var session = new Session();
        session.Press(0, 0.1);
        session.Press(2, 2.1);
        Assert.Equal([new Command.StartHandsFree(1), new Command.Finish(2)], session.Commands);
    }

    [Fact]
    public void Escape_cancels_hands_free_listening()
    {
        var session = new Session();
        session.Press(0, 0.1);
        session.Key(Vk.VK_ESCAPE, false, 1);
        Assert.Equal([new Command.StartHandsFree(1), new Command.Cancel()], session.Commands);
    }
}
