/*
 * Holds one notification's text and icon; ToString joins summary and body as "summary: body".
 */
using System;

internal class NotificationMessage {
  public string Body { get; set; }

  public string Icon { get; set; }

  public string Summary { get; set; }

  public override string ToString ()
  {
    return String.Format (
      "{0}: {1}",
      Summary,
      Body
    );
  }
}
