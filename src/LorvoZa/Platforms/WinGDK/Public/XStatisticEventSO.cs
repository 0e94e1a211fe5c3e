/*
 * Groups statistic assets into one named event. Send pushes the event to the statistics service,
 * with each statistic added as a dimension keyed by its field name. OnValidate links every listed
 * statistic back to this event in the editor.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LorvoZa.Platforms.WinGDK.Public
{
    [CreateAssetMenu(fileName = "XStatisticEvent", menuName = "GDK/XStatisticEvent")]
    public class XStatisticEventSO : ScriptableObject, IStatisticEvent
    {
        public string m_EventName;
        public XStatisticSO[] m_Fields;

        string IStatisticEvent.EventName => m_EventName;
        IStatistic[] IStatisticEvent.Statistics => m_Fields.ToArray();

        public DateTime? LastPushed { get; private set; }

        public void Send()
        {
            // A new event object is built on each call, so each Send reports the current value of
            // every field, whether it changed or not.
            var data = new XStatisticsEventData(m_EventName);

            foreach (var field in m_Fields)
            {
                data.Dimensions.Add(field.m_Field, field.ReadAsJsonValue());
                field.ServerValue = field.Value; // Trick ourselves thinking we're synced with the server and pushed instead of fetching it.
            }

            // LastPushed uses local time and is set before the service call, whatever that call's
            // outcome.
            LastPushed = DateTime.Now;
            XStatisticsService.Send(data);
        }

        public void OnValidate()
        {
            // Linking happens only in the editor, and a null m_Fields array is treated as empty.
            if (!Application.isEditor) return;
            
            foreach (var field in m_Fields ?? Array.Empty<XStatisticSO>())
                field.m_Event = this;
        }
    }
}
