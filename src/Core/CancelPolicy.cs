/*
 * Applies the agent's PrePaymentDeadline to supplier cancel dates: getCnxPolicy turns a deadline
 * into a display text, getCancelPolicyDeadLine moves a penalty's Start and End that many days
 * earlier through AgentDate and appends it, and getDefaultCancelPolicy replaces all penalties with
 * one full-stay charge from today.
 */
using System;
using System.Collections.Generic;
using HotelBookingEngine;

namespace Core
{
    /// <summary>
    /// One room's charge from Start to End, before it is joined with the other rooms'.
    /// </summary>
    public class CommonCancelPolicy
    {
        public string Room { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// The engine's cancel policy rules: the agent must cancel PrePaymentDeadline days before the supplier's deadline.
    /// </summary>
    public static class CancelPolicy
    {
        public static string getCnxPolicy(DateTime cancellationTime, int prePaymentDeadline)
        {
            // A deadline of 20/06 with 3 days gives 17/06; the free text shows only while that
            // date is after today, so on 17/06 it reads Non Refundable.
            DateTime freeUntil = cancellationTime.AddDays(-prePaymentDeadline).Date;
            return freeUntil > DateTime.Now.Date ? "Free CXL until " + freeUntil.ToString("dd/MM/yyyy") : "Non Refundable";
        }

        public static void getCancelPolicyDeadLine(ref CancelPenaltyType penalty, Agent agent, DateTime from, DateTime to, string traceid, string supplier, ref List<CancelPenaltyType> penalties)
        {
            penalty.Start = AgentDate(from, agent);
            penalty.End = AgentDate(to, agent);
            penalties.Add(penalty);
        }

        public static void getDefaultCancelPolicy(ref CancelPenaltiesType penalties, DateTime end)
        {
            penalties.CancelPenalties = new[]
            {
                new CancelPenaltyType
                {
                    Start = DateTime.Now.Date,
                    End = end.Date,
                    AmountPercent = new AmountPercentType { BasisType = AmountPercentTypeBasisType.FullStay }
                }
            };
        }

        private static DateTime AgentDate(DateTime date, Agent agent)
        {
            // Dates earlier than today are clamped to today, so no penalty starts in the past.
            DateTime moved = date.AddDays(-agent.PrePaymentDeadline).Date;
            return moved < DateTime.Now.Date ? DateTime.Now.Date : moved;
        }
    }
}
