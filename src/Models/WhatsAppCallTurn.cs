/*
 * Holds one turn's role, text and optional time, and Deconstruct returns them in constructor
 * order.
 */
using System;
namespace Ralratec.Sdk.Models {
    public sealed record WhatsAppCallTurn
    {
        public WhatsAppCallTurn(string Role, string Text, DateTimeOffset? At)
        {
            this.Role = Role;
            this.Text = Text;
            this.At = At;
        }
        public string Role { get; init; }
        public string Text { get; init; }
        /// <summary>
        /// May be null, and nothing here fills in a time when none is given.
        /// </summary>
        public DateTimeOffset? At { get; init; }
        public void Deconstruct(out string Role, out string Text, out DateTimeOffset? At)
        {
            Role = this.Role;
            Text = this.Text;
            At = this.At;
        }
    }
}
