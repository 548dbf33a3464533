/*
 * Keeps an NPC standing still and facing the local player while a dialog, trade or order window is
 * open for it. The client with the open window pings the NPC's ZDO owner by RPC every
 * TalkPingSeconds. On each ping the owner extends a hold deadline, and HoldTalking uses the
 * reported player position to turn the NPC.
 */
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        public bool IsTalking() => Time.time < m_talkUntil;

        // Раз в секунду сообщает собеседнику, что игрок с ним говорит.
        internal static void UpdateTalk()
        {
            VikingNpc talker = VikingDialog.CurrentNpc ?? TradeWindow.Current ?? OrderWindow.Current;
            // When the window switches to another NPC, the old one is told to stop, and the ping
            // time is reset so the new one is pinged at once.
            if (talker != s_talkingTo)
            {
                s_talkingTo?.SendTalk(false);
                s_talkingTo = talker;
                s_nextTalkPing = 0f;
            }
            if (talker != null && Time.time >= s_nextTalkPing)
            {
                s_nextTalkPing = Time.time + TalkPingSeconds;
                talker.SendTalk(true);
            }
        }

        private void SendTalk(bool talking)
        {
            Player player = Player.m_localPlayer;
            // Unity's null check on this also catches an NPC that has been destroyed.
            if (this == null || player == null || !m_nview.IsValid()) return;
            m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "VNPC_Talk", talking, player.transform.position);
        }

        private void RPC_Talk(long sender, bool talking, Vector3 talkerPos)
        {
            // A downed NPC or an enemy within TalkEnemyRange cancels the hold at once.
            if (!talking || IsDowned() || BaseAI.HaveEnemyInRange(m_character, transform.position, TalkEnemyRange))
                m_talkUntil = 0f;
            else { m_talkUntil = Time.time + TalkHoldSeconds; m_talkerPos = talkerPos; }
        }

        internal void HoldTalking()
        {
            m_ai.StopMoving();
            Vector3 look = m_talkerPos - transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) m_ai.LookTowards(look.normalized);
        }

        private void UpdateTickSwat()
        {
            // Between searches there is a 0.25-second wait; after a swat the wait is SwatSeconds.
            if (Time.time < m_swatAt || !IsHired() || IsHostile() || IsDowned() || IsSleeping() || m_character.IsDead()) return;
            m_swatAt = Time.time + 0.25f;
            Character leech = FindLeech(out Character victim);
            if (leech == null) return;
            m_swatAt = Time.time + SwatSeconds;
            Swat(leech, victim);
        }
    }
}
