/*
 * Holds fixed spoken lines for seven vendors, keyed by vendor id, with each vendor's lines split
 * into rows by situation. The row index within a vendor's entry matches the position of a
 * situation name in Categories, so the two fields are read together: a situation name gives a row
 * index, and a line is picked from that row. Nothing here chooses a line. Both fields are static
 * data built once, when the class is first used.
 */
using System.Collections.Generic;

namespace HatHunt {
  /// <summary>Per-vendor chatter, grouped by situation (8 categories), 3-4 variants each.</summary>
  public static class VendorLines {
    /// <summary>
    /// Order matters: position 0 is greet and position 7 is bye, and every ByVendor entry keeps its
    /// rows in this same order. Reordering or inserting a name here without moving the matching row
    /// in all seven vendors shifts which lines play in which situation. readonly only fixes the
    /// array reference, so its elements can still be assigned.
    /// </summary>
    public static readonly string[] Categories = { "greet", "open", "browse", "buy", "poor", "sell", "trade", "bye" };
    /// <summary>
    /// Keys are coat, dave, hood, two, velvet, jinx and luck; the dictionary compares them
    /// case-sensitively, and its indexer throws KeyNotFoundException for any other key. Each value
    /// has eight rows. The browse row (index 2) holds four lines and every other row holds three,
    /// so a random pick must use the row's own Length rather than a fixed count. Adding a vendor
    /// means supplying all eight rows in Categories order.
    /// </summary>
    public static readonly Dictionary<string, string[][]> ByVendor = new Dictionary<string, string[][]> {
      {"coat", new[] {
        new[]{"Psst. Hey. Over here.","You. Yeah, you. Wanna see some hats?","Keep it down. Come closer."},
        new[]{"Take a look. Don't touch unless you're buying.","Fresh stock. Don't ask where it's from.","You didn't see me. I didn't see you. Now, hats."},
        new[]{"Good eye. Terrible taste, but a good eye.","That one's got history. Don't ask whose.","No refunds. No receipts. No questions.","The Company doesn't know about me. Keep it that way."},
        new[]{"Pleasure doing business.","Sold. Don't tell anyone where you got it.","Wear it with pride. Or shame. Not my problem."},
        new[]{"Credits first, pal.","That's not enough credits. I can count.","Come back when the quota's been kind to you."},
        new[]{"I'll take it off your hands.","Hm. I know a guy who knows a guy.","Fair price. Fair for me."},
        new[]{"Into the box they go.","Five in, one out. Don't ask how.","Rattle rattle. Magic."},
        new[]{"We never met.","Watch your back out there.","Same time tomorrow. Maybe."}}},
      {"dave", new[] {
        new[]{"Oi! Over here, mate! Best prices on the moon!","Hats! Hats! Get your hats here!","Psst, mate. You look like a hat person."},
        new[]{"Everything must go! Mostly because it's hot.","Discount hats, mate. Fell off a cruiser.","Lovely stuff today. Lovely."},
        new[]{"That one? Practically new. Barely haunted.","I'm robbing myself at these prices, honest.","Don't look at the label. Trust me.","Genuine Company merchandise. Ish."},
        new[]{"Cheers, mate! Pleasure!","Lovely jubbly.","No returns! Bye now!"},
        new[]{"Come on, mate, I've got overheads.","Short? I don't do credit. Or kindness.","Check your pockets again. Go on."},
        new[]{"I'll give you a fair price. Fair for me, anyway.","Ooh, I can shift this by Tuesday.","Done! Pleasure doing business."},
        new[]{"Swapsies! Love it.","Five for one. Can't say fairer.","In it goes, out it comes."},
        new[]{"Tell your mates!","Mind how you go!","If anyone asks, I was never here."}}},
      {"hood", new[] {
        new[]{"Yo. You want drip?","Psst. Got that rare stuff.","Hey. Hats. Wigs. Whatever."},
        new[]{"Limited drops. Don't snitch.","Got anime stuff. You know you want it.","Fresh drop. Literally fell from the sky."},
        new[]{"That's lowkey fire.","No cap, that one's rare.","Wigs are in. Trust.","My cousin made that one. Probably."},
        new[]{"Bet.","Say less.","Nice. You got drip now."},
        new[]{"Bro, you're broke.","Nah. Not enough.","Come back with bread."},
        new[]{"Aight, I'll flip it.","Bet. I'll take it.","That's mid. But okay."},
        new[]{"Combine 'em. Easy.","Five for one. Big brain.","Trust the process."},
        new[]{"Peace.","Stay drippy.","Later."}}},
      {"two", new[] {
        new[]{"Hello, normal customer! We are one tall man.","Greetings! I am a regular adult human.","Come buy hats from this single person."},
        new[]{"Behold our wares. My wares. Singular.","We, I mean I, have many hats.","Totally legitimate hats for sale."},
        new[]{"Stop kicking me. Ahem. Nice choice.","That hat fell off a taller man. Like me.","My lower half recommends that one.","Please ignore the second voice."},
        new[]{"Thank you! We, I mean I, thank you!","Pleasure doing business. From both of us. Me.","Sold! High five! With myself."},
        new[]{"We need more credits. I need. I need!","Not enough. Do not tell the bottom half.","Credits, please. Our stomach is empty. My stomach."},
        new[]{"We will take it. I will take it.","Ooh, put it on the pile. My pile.","A fine hat for our collection. Mine."},
        new[]{"Five hats go in. One comes out. Like magic.","Shake the box! No, you shake it!","Rattle, rattle! Done."},
        new[]{"Goodbye from this one man!","Leave quickly. My legs are cramping.","Farewell, normal customer!"}}},
      {"velvet", new[] {
        new[]{"Well, hello there, darling.","Come closer, sweetheart. I don't bite. Much.","Looking for something special?"},
        new[]{"Only the finest pieces, darling.","Quality costs, sweetheart. It's worth it.","Take your time. I like a careful shopper."},
        new[]{"Oh, that one would suit you.","Exquisite, isn't it? Like me.","I only deal in the rare stuff, darling.","Don't be shy. Picture yourself in it."},
        new[]{"Excellent choice, darling.","You have taste. I like that.","Wear it well, sweetheart."},
        new[]{"Oh, darling. Come back when you're richer.","Champagne taste. Lemonade budget.","Sorry, sweetheart. No discounts for charm."},
        new[]{"Mm. I suppose I can find a buyer.","Not bad, darling. I'll take it.","Leave it with me."},
        new[]{"Five little hats for one beautiful one.","Let's make something lovely.","A little magic, just for you."},
        new[]{"Don't keep me waiting too long.","Ciao, darling.","Come back soon, sweetheart."}}},
      {"jinx", new[] {
        new[]{"Hey, spacer! Wanna look awesome?","Yo! Wigs! Hats! Chaos!","Over here! I've got the good stuff!"},
        new[]{"Fresh wigs! Hot off the scalp! Kidding. Mostly.","Pick something loud!","Rules are for the Company. Shop away."},
        new[]{"Ooh, that'd look sick on you.","Pink goes with everything. Trust me.","I stole that one from a monster. Seriously.","Live fast. Wear wigs."},
        new[]{"Heck yes!","You're gonna look rad!","Rock it, spacer!"},
        new[]{"Broke? Same. Still no.","Need more credits, buddy.","Go sell some scrap and come back!"},
        new[]{"Ooh, I can fix that up.","Sure, toss it here!","Deal! Easy money."},
        new[]{"Smash 'em together! Woo!","Five go in, one cool one comes out!","Science! Kind of!"},
        new[]{"Stay weird!","See ya, spacer!","Don't die! It's bad for business!"}}},
      {"luck", new[] {
        new[]{"Feeling lucky, stranger?","Ah, a new face. Come try your luck.","Luck favors the bold, darling."},
        new[]{"Every hat here is a winner.","Only rare stock today. Mostly.","Go on. Let luck choose for you."},
        new[]{"Now that one is a winner.","Ooh, that one sparkles.","Rare things find rare people.","I'd bet on that one."},
        new[]{"Your luck is changing.","A lucky choice!","May it bring you luck."},
        new[]{"Luck can't pay your bills, dear.","Not today, sweet thing. Save your credits.","Come back when luck smiles on you."},
        new[]{"Oh, that's worth something. I'll take it.","Its luck will find a new home.","Thank you, dear."},
        new[]{"Let's roll the dice.","Five little hats, one big win.","Spin the wheel!"},
        new[]{"Good luck out there.","May your quota be kind.","Until next time, darling."}}}
    };
  }
}
