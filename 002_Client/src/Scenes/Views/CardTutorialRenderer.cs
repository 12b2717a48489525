/*
 * Paints the whole card tutorial window onto a caller's Graphics on each Draw call, reading all
 * state from a CardTutorialSession and the static lesson content. The caller also passes the
 * surface size and the key of the hovered hit area. Draw places the fixed parts at
 * CardTutorialGeometry rectangles, then maps the scene rectangle onto a 1000x400 logical space
 * where DrawScene paints the current lesson's picture for its beat and progress. The scene helpers
 * (Board, Card, Hand, Life, Label and the rest) all work in those logical units. Brushes and
 * translated strings are cached across calls; RefreshLanguage empties the text cache, and Dispose
 * frees the fonts, brushes and string formats.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Client.Envir;
using Library.CardDuel;

namespace Client.Scenes.Views;

/// <summary>
/// Paints the whole card tutorial window with GDI+: the chapter list, the lesson heading, the
/// lesson's animated scene (a 1000×400 logical world, one picture per beat, moving with the beat's
/// progress), the caption, the playback controls, the note or the practice question, and the
/// previous/next/close buttons. The dialog's buttons are invisible hit areas at the same
/// CardTutorialGeometry rectangles; the hovered one (its key) is drawn lit.
/// </summary>
public sealed class CardTutorialRenderer : IDisposable
{
    /// <summary>
    /// Shared palette; faded or translucent variants are built at draw time with
    /// Color.FromArgb(alpha, colour).
    /// </summary>
    static readonly Color Back = Color.FromArgb(246, 18, 14, 12), PanelColour = Color.FromArgb(255, 36, 29, 23), Felt = Color.FromArgb(255, 22, 44, 34),
        Gold = Color.FromArgb(222, 184, 112), Ink = Color.FromArgb(236, 226, 204), Muted = Color.FromArgb(150, 140, 120),
        Good = Color.FromArgb(126, 214, 128), Bad = Color.FromArgb(240, 112, 96), Blue = Color.FromArgb(120, 186, 255);
    /// <summary>
    /// Card size in logical scene units at scale 1, also used for zone boxes and piles. With
    /// ZoneX's 92 and ZoneY's 78 steps, neighbouring zones leave gaps of 30 horizontally and 8
    /// vertically.
    /// </summary>
    const float CardW = 62, CardH = 70;

    /// <summary>
    /// Maps each source literal to its GameText.T result, so each string is translated once until
    /// RefreshLanguage clears it.
    /// </summary>
    readonly Dictionary<string, string> texts = new();
    /// <summary>
    /// Fonts are created once per renderer and owned by it; Dispose frees them.
    /// </summary>
    readonly Font titleFont = new(Config.FontName, 15F, FontStyle.Bold), headFont = new(Config.FontName, 12F, FontStyle.Bold),
        bodyFont = new(Config.FontName, 9.5F), smallFont = new(Config.FontName, 7.5F), tinyFont = new(Config.FontName, 6F, FontStyle.Bold);
    /// <summary>
    /// centre serves labels, badges and card text; left serves left-aligned buttons and the note;
    /// top serves wrapping caption text; right serves only the step counter.
    /// </summary>
    readonly StringFormat centre = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord },
        left = new() { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord },
        top = new() { Trimming = StringTrimming.EllipsisWord }, right = new() { Alignment = StringAlignment.Far };

    /// <summary>
    /// Keyed by the full ARGB value, so every alpha step of a fade is its own entry; entries live
    /// until Dispose.
    /// </summary>
    readonly Dictionary<Color, SolidBrush> brushes = new();
    SolidBrush B(Color colour)
    {
        // Creates the brush on first use of a colour and reuses it on later frames.
        if (!brushes.TryGetValue(colour, out SolidBrush brush)) brushes[colour] = brush = new SolidBrush(colour);
        return brush;
    }

    /// <summary>The lesson texts are Spanish literals; they and the labels are shown through GameText in the current language.</summary>
    public void RefreshLanguage() => texts.Clear();

    /// <summary>
    /// Null or empty text returns "" and never reaches the cache or GameText.
    /// </summary>
    string T(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (!texts.TryGetValue(text, out string value)) texts[text] = value = GameText.T(text);
        return value;
    }

    public void Draw(Graphics g, Size size, CardTutorialSession session, string hoverKey)
    {
        // Clears to transparent so pixels outside the painted boxes stay see-through.
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        CardTutorialLesson lesson = session.Lesson;
        // Choice cards and buttons appear only while a practice question is open and unsolved;
        // once it is solved, only the prompt and feedback remain.
        bool answering = session.Practicing && !session.Solved;

        // Width and height minus one keep the frame's right and bottom edges inside the surface.
        Box(g, new Rectangle(0, 0, size.Width - 1, size.Height - 1), Back, Gold, 2);
        g.DrawString(T("TUTORIAL DE CARTAS"), headFont, B(Gold), 32, 34);
        g.DrawString($"{session.Completed.Count}/{CardTutorialContent.Lessons.Length} {T("lecciones completadas")}", smallFont, B(Muted), 32, 60);
        for (int i = 0; i < CardTutorialContent.Lessons.Length; i++)
        {
            CardTutorialLesson row = CardTutorialContent.Lessons[i];
            // A completed lesson shows a check instead of its number. The "chapter"+i key matches
            // the dialog's hit area, and the current chapter is drawn active.
            string mark = session.Completed.Contains(row.Id) ? "✓ " : $"{i + 1}. ";
            Button(g, CardTutorialGeometry.Nav(size, i), mark + T(row.Title), hoverKey == "chapter" + i, i == session.Chapter, true);
        }

        Rectangle content = CardTutorialGeometry.ContentArea(size);
        g.DrawString(T(lesson.Title), titleFont, B(Gold), content.X, content.Y - 4);
        g.DrawString(T(lesson.Goal), bodyFont, B(Ink), content.X, content.Y + 28);
        // Beat is zero-based and shown one-based, so beat 2 of a five-beat lesson reads "Paso
        // 3/5".
        string position = $"{T("Paso")} {session.Beat + 1}/{lesson.Beats.Length}";
        g.DrawString(position, smallFont, B(Muted), new RectangleF(content.X, content.Y, content.Width, 20), right);

        Rectangle scene = CardTutorialGeometry.Scene(size);
        Box(g, scene, Felt, Color.FromArgb(120, Gold), 1);
        RectangleF world = CardTutorialGeometry.LogicalScene(size);
        // Saves the state before clipping and transforming, so the Restore below returns the
        // caption and buttons to unclipped surface coordinates.
        GraphicsState state = g.Save();
        g.SetClip(scene);
        g.TranslateTransform(world.X, world.Y);
        // Scales 1000x400 logical units onto the world rectangle; a 800x320 world gives 0.8 on
        // both axes. The clip stays the scene box.
        g.ScaleTransform(world.Width / 1000F, world.Height / 400F);
        DrawScene(g, lesson.Scene, session.Beat, (float)session.BeatProgress);
        // While practising, a dark veil covers the logical area plus 10 units on each side,
        // clipped to the scene box, so the choices stand out.
        if (session.Practicing) g.FillRectangle(B(Color.FromArgb(170, 10, 8, 6)), -10, -10, 1020, 420);
        g.Restore(state);

        Rectangle caption = CardTutorialGeometry.Caption(size);
        Box(g, caption, PanelColour, Color.FromArgb(90, Gold), 1);
        // The caption text sits 14 units in from the sides and 8 from the top and bottom of the
        // caption box.
        Rectangle text = Rectangle.Inflate(caption, -14, -8);
        if (session.Practicing)
        {
            CardTutorialExercise exercise = session.Exercise;
            // The counter appears only with more than one exercise. Math.Min caps it at the total
            // once ExerciseIndex reaches the end, so index 3 of 3 still reads (3/3).
            string count = lesson.Exercises.Length > 1 ? $" ({Math.Min(session.ExerciseIndex + 1, lesson.Exercises.Length)}/{lesson.Exercises.Length})" : "";
            g.DrawString(T(exercise.Prompt) + count, bodyFont, B(Ink), new RectangleF(text.X, text.Y, text.Width, 40), top);
            // Feedback is pinned to the caption's bottom; its mark and colour follow
            // LastAnswerCorrect.
            if (session.Feedback.Length > 0)
                g.DrawString((session.LastAnswerCorrect ? "✓ " : "✗ ") + T(session.Feedback), smallFont, B(session.LastAnswerCorrect ? Good : Bad), new RectangleF(text.X, text.Bottom - 26, text.Width, 28), top);
            // At most three choices are drawn. Each has two faces: a large lettered card at
            // PracticeHit and a button at Choice. Hovering either key lights both.
            for (int i = 0; answering && i < exercise.Choices.Length && i < 3; i++)
            {
                Rectangle hit = CardTutorialGeometry.PracticeHit(size, i);
                bool lit = hoverKey == "hotspot" + i || hoverKey == "answer" + i;
                Box(g, hit, Color.FromArgb(235, 54, 40, 28), lit ? Color.White : Gold, lit ? 3 : 2);
                // The letter is 'A' plus the index, giving A, B and C.
                g.DrawString(((char)('A' + i)).ToString(), titleFont, B(Gold), new RectangleF(hit.X, hit.Y + 6, hit.Width, 30), centre);
                g.DrawString(T(exercise.Choices[i]), bodyFont, B(Ink), new RectangleF(hit.X + 8, hit.Y + 36, hit.Width - 16, hit.Height - 44), centre);
                Button(g, CardTutorialGeometry.Choice(size, i), $"{(char)('A' + i)}. {T(exercise.Choices[i])}", lit, false, false);
            }
        }
        else
        {
            g.DrawString(T(lesson.Beats[session.Beat]), bodyFont, B(Ink), new RectangleF(text.X, text.Y, text.Width, text.Height - 10), top);
            // One progress segment per beat with 6-unit gaps; a 600-wide caption with 4 beats
            // gives (600 - 18) / 4 = 145.5 per segment.
            float segment = (text.Width - (lesson.Beats.Length - 1) * 6F) / lesson.Beats.Length;
            for (int i = 0; i < lesson.Beats.Length; i++)
            {
                // Past beats are full, the current beat fills with BeatProgress, and later beats
                // are empty.
                float fill = i < session.Beat ? 1 : i == session.Beat ? (float)session.BeatProgress : 0;
                RectangleF bar = new(text.X + i * (segment + 6), text.Bottom - 4, segment, 4);
                g.FillRectangle(B(Color.FromArgb(70, Gold)), bar);
                g.FillRectangle(B(Gold), bar.X, bar.Y, bar.Width * fill, bar.Height);
            }
        }

        // The first control toggles between pause and play labels with Playing. The fifth,
        // practice, is drawn active while practising; hover keys are "control"+i.
        string[] controls = { session.Playing ? "❚❚ " + T("Pausa") : "▶ " + T("Reproducir"), "◀", "▶", "↻ " + T("Repetir"), T("Practicar") };
        for (int i = 0; i < controls.Length; i++)
            Button(g, CardTutorialGeometry.Control(size, i), controls[i], hoverKey == "control" + i, i == 4 && session.Practicing, false);

        Rectangle note = CardTutorialGeometry.Note(size);
        // The solved message takes precedence; during unsolved practice the note area stays blank.
        if (session.Solved)
            g.DrawString("✓ " + T("¡Lección completada! Pulsa «Siguiente» para continuar."), bodyFont, B(Good), note, left);
        else if (!session.Practicing)
            g.DrawString(T(lesson.Note), smallFont, B(Muted), note, left);

        // On the last chapter, Next reads as finish. Previous is hidden on the first chapter, and
        // Next is drawn active once the lesson is solved.
        bool last = session.Chapter == CardTutorialContent.Lessons.Length - 1;
        if (session.Chapter > 0) Button(g, CardTutorialGeometry.Previous(size), "◀ " + T("Anterior"), hoverKey == "previous", false, false);
        Button(g, CardTutorialGeometry.Next(size), last ? T("Terminar") : T("Siguiente") + " ▶", hoverKey == "next", session.Solved, false);
        Button(g, CardTutorialGeometry.Close(size), "✕", hoverKey == "close", false, false);
    }

    #region Scenes

    /// <summary>One picture per lesson; beat picks the step and progress (0..1) moves it.</summary>
    void DrawScene(Graphics g, CardTutorialScene scene, int beat, float p)
    {
        // Cards are looked up by fixed catalogue ids on every draw. The scenes read their Name,
        // Type, Attack, Defense and EffectValue, so the numbers shown follow the catalogue.
        CardDefinition scarecrow = CardCatalog.GetById(1001), ape = CardCatalog.GetById(1010), redBoar = CardCatalog.GetById(1011), blackBoar = CardCatalog.GetById(1012),
            massHeal = CardCatalog.GetById(2004), octagon = CardCatalog.GetById(2005), interchange = CardCatalog.GetById(2006), neutralize = CardCatalog.GetById(3004), sword = CardCatalog.GetById(4001);
        // Eased progress from smoothstep: p 0.25 gives 0.15625, 0.5 gives 0.5, and 1 gives 1.
        float e = Ease(p);
        switch (scene)
        {
            case CardTutorialScene.Welcome:
                Life(g, 40, 20, T("Tú"), 8000, false);
                // The rival's LP drains from 8000 to 0 across beat 1 (eased 0.5 shows 4000) and
                // stays at 0 in later beats.
                Life(g, 800, 20, T("Rival"), beat == 1 ? (int)(8000 * (1 - e)) : beat > 1 ? 0 : 8000, beat == 1);
                if (beat == 0) Label(g, T("8000 LP cada uno"), 500, 200, headFont, Gold);
                if (beat == 1) Label(g, beat == 1 && p > 0.9F ? T("¡Victoria!") : "−LP", 500, 200, titleFont, p > 0.9F ? Good : Bad);
                if (beat >= 2)
                {
                    CardDefinition[] kinds = { scarecrow, massHeal, neutralize, sword };
                    // In beat 2 the four cards fade in one after another: card i's alpha is 4e -
                    // i, so card 0 is full at e 0.25 and card 3 starts at e 0.75.
                    for (int i = 0; i < kinds.Length; i++) Card(g, 230 + i * 150, 150, kinds[i], false, false, beat == 2 ? Math.Min(1, e * 4 - i) : 1, Color.Empty, 1.6F);
                }
                if (beat == 3) Label(g, "▶   ❚❚   ↻", 500, 360, titleFont, Gold);
                break;
            case CardTutorialScene.Collection:
                if (beat <= 1)
                {
                    Monster(g, 380, 90, scarecrow.Name, beat == 1 && p > 0.5F);
                    // In beat 1 the card drops 180 units, from y 90 to 270, and the monster greys
                    // out after the halfway point.
                    if (beat == 1) Card(g, 560, 90 + 180 * e, null, true, false, 1, Gold, 1.2F, "ScarecrowCard");
                    else Card(g, 600, 140, null, true, false, 1, Gold, 1.4F, "ScarecrowCard");
                }
                else
                {
                    Bag(g, 120, 70, 2);
                    if (beat == 3) { Arrow(g, 400, 180, 560, 180, Gold); Card(g, 640, 60, scarecrow, false, false, e, Gold, 2.2F); }
                    else Label(g, "ScarecrowCard", 250, 330, bodyFont, Ink);
                }
                break;
            case CardTutorialScene.Album:
                // Slot -1 empties the bag while the card is outside it: in beat 0 after p 0.6
                // (stored) and in beat 2 before p 0.6 (still being extracted). The album's copy
                // count changes at the same moment.
                Bag(g, 60, 80, beat == 0 && p > 0.6F || beat == 2 && p < 0.6F ? -1 : 2);
                Book(g, 600, 60, beat == 0 ? (p > 0.6F ? 4 : 3) : beat == 2 ? (p > 0.6F ? 3 : 4) : 4, beat == 1 ? T("Guardar") : beat == 2 ? T("Extraer") : null);
                if (beat == 0) Card(g, 230 + 470 * e, 140, null, true, false, 1, Gold, 1F, "ScarecrowCard");
                if (beat == 2) Card(g, 700 - 470 * e, 140, null, true, false, 1, Gold, 1F, "ScarecrowCard");
                if (beat == 3) { Label(g, T("Tú") + " ⇄ " + T("otro jugador"), 500, 370, headFont, Gold); }
                break;
            case CardTutorialScene.Deck:
                Book(g, 60, 50, 3, null);
                // The deck counter runs from 10 to 40 through beat 0 (e 0.5 gives 25) and turns
                // green at exactly 40.
                int total = beat == 0 ? 10 + (int)(30 * e) : 40;
                Label(g, $"{T("Mazo")} {total}/40", 760, 60, titleFont, total == 40 ? Good : Gold);
                // Three stacked copies illustrate the copy limit; the third fades in during beat
                // 1.
                for (int i = 0; i < 3; i++) Card(g, 640 + i * 40, 110 + i * 8, blackBoar, false, false, beat == 1 && i == 2 ? e : 1, Color.Empty, 1.3F);
                if (beat == 0) Arrow(g, 380, 200, 600, 200, Gold);
                if (beat >= 1) Label(g, T("máx. 3 copias"), 760, 330, bodyFont, beat == 1 ? Gold : Muted);
                if (beat == 2) { Label(g, $"{T("Puedes añadir")}: 0", 760, 365, bodyFont, Bad); }
                if (beat == 3) Label(g, $"{T("Álbum")} ×3 · {T("Mazo")} ×3", 760, 365, bodyFont, Good);
                break;
            case CardTutorialScene.Board:
                Board(g, beat);
                // After p 0.2 in beat 3, a card slides from your monster zone in column 2 to your
                // graveyard pile at (112, 250).
                if (beat == 3 && p > 0.2F) Card(g, Lerp(ZoneX(2), 112, e), Lerp(ZoneY(2), 250, e), scarecrow, false, false, 1, Bad, 1);
                break;
            case CardTutorialScene.Turn:
                Board(g, -1);
                // Hand size is 4, becoming 5 after p 0.7 in beat 0 as the drawn card arrives from
                // your deck pile; it is 4 in beat 1 and 3 afterwards.
                Hand(g, beat == 0 ? 4 + (p > 0.7F ? 1 : 0) : beat == 1 ? 4 : 3, -1);
                if (beat == 0) Card(g, Lerp(112, 620, e), Lerp(330, 318, e), null, true, false, 1, Gold, 1);
                if (beat >= 1) BoardCard(g, 2, 2, blackBoar, false, false, beat == 1 ? e : 1, beat == 1 ? Gold : Color.Empty);
                if (beat == 1) Popup(g, 590, 200, T("ATTACK"), T("DEFENSE"));
                if (beat >= 2) BoardCard(g, 3, 1, null, true, false, beat == 2 ? e : 1, beat == 2 ? Gold : Color.Empty);
                if (beat == 3) { Badge(g, 820, 360, T("END TURN"), p > 0.5F); Label(g, "⚔ ✗", 820, 200, titleFont, Bad); }
                break;
            case CardTutorialScene.Attack:
                Board(g, -1);
                // In beat 3 the rival's LP falls by the attack difference; a difference of 500
                // ends at 7500.
                Life(g, 10, 20, T("Rival"), beat == 3 ? 8000 - (int)((blackBoar.Attack - scarecrow.Attack) * e) : 8000, beat == 3);
                // The defeated scarecrow fades through beat 3 and is no longer drawn after p 0.7.
                if (beat < 3 || p < 0.7F) BoardCard(g, 1, 2, scarecrow, false, false, beat == 3 ? 1 - e : 1, beat >= 1 ? Bad : Color.Empty);
                // In beat 2 the attacker lunges up and back along sin(πp), peaking 60 units at p
                // 0.5.
                BoardCard(g, 2, 2, blackBoar, false, false, 1, Gold, beat == 2 ? -60 * (float)Math.Sin(Math.PI * p) : 0);
                if (beat == 1) Label(g, "LP ✗", 60, 130, headFont, Bad);
                if (beat >= 2) Label(g, $"{blackBoar.Attack} ATK  >  {scarecrow.Attack} ATK", 830, 200, headFont, Gold);
                break;
            case CardTutorialScene.Defense:
                Board(g, -1);
                // The attacker changes per beat so one scene shows the greater, equal or lesser
                // comparison against the same defender.
                CardDefinition attacker = beat == 1 ? ape : beat == 2 ? blackBoar : scarecrow;
                // The defender is removed after p 0.6, but only in beat 1.
                bool destroyed = beat == 1 && p > 0.6F;
                if (!destroyed) BoardCard(g, 1, 2, redBoar, false, true, 1, beat == 0 ? Gold : Color.Empty);
                if (beat >= 1)
                {
                    // With p*2 capped at 1, the lunge finishes in the first half of each beat and
                    // then rests.
                    BoardCard(g, 2, 2, attacker, false, false, 1, Gold, -50 * (float)Math.Sin(Math.PI * Math.Min(1, p * 2)));
                    // The sign is computed from the catalogue's ATK and DEF, so it stays correct
                    // if those values change.
                    string sign = attacker.Attack > redBoar.Defense ? ">" : attacker.Attack == redBoar.Defense ? "=" : "<";
                    Label(g, $"{attacker.Attack} ATK {sign} {redBoar.Defense} DEF", 830, 200, headFont, Gold);
                }
                // In beat 3 your LP falls by DEF minus ATK.
                if (beat == 3) Life(g, 10, 290, T("Tú"), 8000 - (int)((redBoar.Defense - scarecrow.Attack) * e), true);
                break;
            case CardTutorialScene.Spell:
                Board(g, -1);
                // Your LP is 7000 in beat 0, rises by the heal's EffectValue through beat 1, and
                // shows 8000 after that.
                Life(g, 10, 290, T("Tú"), beat == 1 ? 7000 + (int)(massHeal.EffectValue * e) : beat == 0 ? 7000 : 8000, beat == 1);
                if (beat == 0) { Hand(g, 4, 2); Popup(g, 590, 230, T("ACTIVATE"), T("SET")); }
                if (beat is 1 or 2) Card(g, 470, 130, massHeal, false, false, 1, Good, 1.6F);
                if (beat == 2) Label(g, "8000 " + T("máx."), 830, 200, headFont, Gold);
                if (beat == 3) { Card(g, Lerp(470, 112, e), Lerp(130, 250, e), massHeal, false, false, 1, Color.Empty, 1); BoardCard(g, 3, 2, octagon, false, false, 1, Gold); }
                break;
            case CardTutorialScene.Trap:
                Board(g, -1);
                // The trap stays face down before beat 2 and fades in during beat 0; it is lit
                // once it activates.
                BoardCard(g, 3, 2, neutralize, beat < 2, false, beat == 0 ? e : 1, beat >= 2 ? Gold : Color.Empty);
                BoardCard(g, 2, 2, scarecrow, false, false, 1, Color.Empty);
                // The attacking ape slides 40 units down toward your row during beat 1 and stays
                // there.
                if (beat >= 1) BoardCard(g, 1, 2, ape, false, false, 1, Bad, beat == 1 ? 40 * e : 40);
                if (beat >= 1) Arrow(g, ZoneX(2) + CardW / 2, ZoneY(1) + CardH + 40, ZoneX(2) + CardW / 2, ZoneY(2) - 4, Bad);
                if (beat == 1) Badge(g, 830, 200, T("RESPONSE"), true);
                if (beat == 2) Popup(g, 590, 250, T("ACTIVATE"), T("PASS"));
                // Integer division halves ATK, so 1500 shows 750 and 1501 also shows 750.
                if (beat == 3) Label(g, $"{ape.Attack} → {ape.Attack / 2} ATK", 830, 200, headFont, Good);
                break;
            case CardTutorialScene.Equip:
                Board(g, -1);
                // In beat 3 the monster and its link vanish at p 0.5, and the sword fades over the
                // rest: p 0.75 gives alpha 1 - 0.25 * 2 = 0.5.
                bool onField = beat < 3 || p < 0.5F;
                if (onField) BoardCard(g, 2, 2, blackBoar, false, false, 1, beat == 0 ? Gold : Color.Empty);
                if (beat == 0) Hand(g, 4, 1);
                if (beat == 1) Card(g, Lerp(440, ZoneX(3), e), Lerp(320, ZoneY(3), e), sword, false, false, 1, Gold, 1);
                if (beat >= 2) BoardCard(g, 3, 3, sword, false, false, onField ? 1 : 1 - (p - 0.5F) * 2, Color.Empty);
                if (beat >= 2 && onField) Link(g, ZoneX(3) + CardW / 2, ZoneY(3), ZoneX(2) + CardW / 2, ZoneY(2) + CardH);
                if (beat == 2) Label(g, $"{blackBoar.Attack} → {blackBoar.Attack + sword.EffectValue} ATK", 830, 200, headFont, Good);
                break;
            case CardTutorialScene.Interchange:
                Board(g, -1);
                // Swap is 0 before beat 2, eases during it and is 1 after, so the two column-2
                // cards trade rows 1 and 2.
                float swap = beat == 2 ? e : beat > 2 ? 1 : 0;
                BoardCard(g, 3, 2, sword, false, false, 1, Color.Empty);
                BoardCard(g, 0, 2, CardCatalog.GetById(4002), false, false, 1, Color.Empty);
                Card(g, ZoneX(2), Lerp(ZoneY(2), ZoneY(1), swap), blackBoar, false, false, 1, beat == 0 ? Gold : Color.Empty, 1);
                Card(g, ZoneX(2), Lerp(ZoneY(1), ZoneY(2), swap), ape, false, false, 1, beat == 1 ? Bad : Color.Empty, 1);
                if (beat == 0) Card(g, 470, 330, interchange, false, false, 1, Gold, 1);
                if (beat == 3) { Link(g, ZoneX(2) + CardW / 2, ZoneY(3), ZoneX(2) + CardW / 2, ZoneY(2) + CardH); Link(g, ZoneX(2) + CardW / 2, ZoneY(0) + CardH, ZoneX(2) + CardW / 2, ZoneY(1)); }
                break;
            case CardTutorialScene.Limits:
                Board(g, -1);
                // A full eight-card hand plus one drawn card sets up the discard-or-replace choice
                // in beat 1.
                if (beat <= 1) { Hand(g, 8, -1); Card(g, 470, 200, null, true, false, 1, Gold, 1.2F); Label(g, $"{T("Mano")} 8/8", 830, 200, headFont, Bad); }
                if (beat == 1) Popup(g, 590, 250, T("DISCARD"), T("REPLACE"));
                if (beat == 2) { BoardCard(g, 2, 2, blackBoar, false, false, 1, Color.Empty); Label(g, "⚔ ✗  ⟳ ✗", 830, 200, headFont, Bad); }
                if (beat == 3) { Label(g, "0", 112 + CardW / 2, 330 + CardH / 2, titleFont, Bad); Label(g, T("DERROTA"), 500, 200, titleFont, Bad); }
                break;
            case CardTutorialScene.Ready:
                string[] steps = { "Conseguir", "Guardar", "Construir", "Jugar", "Mejorar" };
                // Lit steps are 2, 3 and 4 for beats 0 to 2 and all 5 in beat 3.
                int lit = beat == 3 ? 5 : Math.Min(5, beat + 2);
                for (int i = 0; i < steps.Length; i++)
                {
                    Box(g, new RectangleF(40 + i * 190, 150, 160, 90), i < lit ? PanelColour : Color.FromArgb(20, 20, 20), i < lit ? Gold : Muted, 2);
                    Label(g, T(steps[i]), 120 + i * 190, 195, headFont, i < lit ? Gold : Muted);
                    if (i > 0) Arrow(g, 10 + i * 190, 195, 38 + i * 190, 195, i < lit ? Gold : Muted);
                }
                Label(g, beat == 0 ? T("Duelo de prueba") : beat == 1 ? T("Duelo con mi mazo") : "", 500, 300, headFont, Ink);
                break;
        }
    }

    /// <summary>
    /// Smoothstep 3p² - 2p³: it starts and ends with zero slope and keeps 0 and 1 fixed.
    /// </summary>
    static float Ease(float p) => p * p * (3 - 2 * p);
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    /// <summary>
    /// Five columns start at x 280 and are 92 units apart.
    /// </summary>
    static float ZoneX(int column) => 280 + column * 92;
    /// <summary>Rows from the top: 0 rival support, 1 rival monsters, 2 your monsters, 3 your support.</summary>
    static float ZoneY(int row) => 6 + row * 78 + (row >= 2 ? 8 : 0);

    /// <summary>The duel board: four rows of five zones, piles, life points and the hand row; focus lights the part a beat talks about.</summary>
    void Board(Graphics g, int focus)
    {
        // Four rows of five zones in logical units, laid out by ZoneX and ZoneY.
        for (int row = 0; row < 4; row++)
        for (int column = 0; column < 5; column++)
        {
            // Focus 0 lights only the rival's two rows and focus 1 lights all rows; && binds
            // tighter than ||.
            bool lit = focus == 0 && (row < 2) || focus == 1;
            Box(g, new RectangleF(ZoneX(column), ZoneY(row), CardW, CardH), Color.FromArgb(40, 0, 0, 0), lit ? Gold : Color.FromArgb(80, Gold), lit ? 2 : 1);
            // Rows 0 and 3 (row % 3 == 0) are labelled S, rows 1 and 2 are labelled M, and columns
            // are numbered 1 to 5.
            g.DrawString((row % 3 == 0 ? "S" : "M") + (column + 1), tinyFont, B(Color.FromArgb(110, Gold)), ZoneX(column) + 3, ZoneY(row) + 2);
        }
        // The dashed divider at y 170 runs along the top of row 2, where ZoneY's extra 8 opens the
        // gap between the two sides.
        g.DrawLine(new Pen(Color.FromArgb(90, Gold)) { DashStyle = DashStyle.Dash }, 260, 170, 760, 170);
        bool piles = focus == 2;
        Pile(g, 112, 6, T("Mazo"), piles); Pile(g, 112, 90, T("Cementerio"), piles);
        Pile(g, 112, 250, T("Cementerio"), piles || focus == 3); Pile(g, 112, 330, T("Mazo"), piles);
        // Scenes pass -1 when they draw their own LP boxes. Focus 3 lights both LP boxes and your
        // graveyard.
        if (focus >= 0) { Life(g, 10, 20, T("Rival"), 8000, focus == 3); Life(g, 10, 290, T("Tú"), 8000, focus == 3); }
        if (focus == 2) Hand(g, 5, -1);
        if (focus == 0) { Label(g, T("Rival"), 880, 85, headFont, Bad); Label(g, T("Tú"), 880, 255, headFont, Blue); }
    }

    void Hand(Graphics g, int count, int selected)
    {
        // The hand is centred on x 500: it starts at 500 - count*36 with a 72-unit step, so 5
        // cards start at 320. The selected card is raised 8 units and shown face up.
        for (int i = 0; i < count; i++)
            Card(g, 500 - count * 36 + i * 72, i == selected ? 322 : 330, i == selected ? CardCatalog.GetById(2004) : null, i != selected, false, 1, i == selected ? Gold : Color.Empty, 1);
        if (count > 0) g.DrawString(T("Mano"), tinyFont, B(Muted), 500 - count * 36, 318);
    }

    /// <summary>
    /// Lift shifts the card vertically inside its zone; board cards always draw at scale 1.
    /// </summary>
    void BoardCard(Graphics g, int row, int column, CardDefinition card, bool faceDown, bool defence, float alpha, Color glow, float lift = 0)
        => Card(g, ZoneX(column), ZoneY(row) + lift, card, faceDown, defence, alpha, glow, 1);

    /// <summary>A card at (x, y), CardW×CardH times scale: its back, or its face with name, type and ATK/DEF; turned a quarter in defence.</summary>
    void Card(Graphics g, float x, float y, CardDefinition card, bool faceDown, bool defence, float alpha, Color glow, float scale, string backName = null)
    {
        // Alpha is clamped to 0..1 before scaling to 0..255, so the stagger and fade formulas may
        // overshoot; at 0 nothing is drawn.
        int a = (int)(255 * Math.Max(0, Math.Min(1, alpha)));
        if (a == 0) return;
        GraphicsState state = g.Save();
        // Translating to the card's centre makes both the scale and the defence rotation pivot on
        // its middle.
        g.TranslateTransform(x + CardW * scale / 2, y + CardH * scale / 2);
        g.ScaleTransform(scale, scale);
        if (defence) g.RotateTransform(90);
        RectangleF r = new(-CardW / 2, -CardH / 2, CardW, CardH);
        // The glow is an outline 3 units outside the card, faded with the card's alpha.
        if (!glow.IsEmpty) Box(g, RectangleF.Inflate(r, 3, 3), Color.Empty, Color.FromArgb(a, glow), 3);
        // The fill colour follows the card type; a null card gets the plain back colour.
        Color type = card == null ? Color.FromArgb(70, 48, 34) : card.Type switch
        {
            CardType.Monster => Color.FromArgb(120, 82, 40), CardType.Spell => Color.FromArgb(40, 104, 90), CardType.Trap => Color.FromArgb(120, 44, 80), _ => Color.FromArgb(70, 80, 120),
        };
        // A null card always draws its back, even when faceDown is false.
        if (faceDown || card == null)
        {
            Box(g, r, Color.FromArgb(a, 58, 34, 24), Color.FromArgb(a, Gold), 1.5F);
            g.DrawEllipse(new Pen(Color.FromArgb(a, Gold), 1), -12, -12, 24, 24);
            // The optional name under the back is 30 units wider than the card so longer names
            // fit.
            if (backName != null) g.DrawString(backName, tinyFont, B(Color.FromArgb(a, Ink)), new RectangleF(r.X, r.Bottom + 2, r.Width + 30, 12));
        }
        else
        {
            Box(g, r, Color.FromArgb(a, type), Color.FromArgb(a, Gold), 1.5F);
            // A dark band across the middle of the face.
            g.FillRectangle(B(Color.FromArgb(a / 2, 0, 0, 0)), r.X + 4, r.Y + 16, r.Width - 8, 28);
            g.DrawString(card.Name, tinyFont, B(Color.FromArgb(a, Ink)), new RectangleF(r.X + 1, r.Y + 2, r.Width - 2, 13), centre);
            g.DrawString(card.Type.ToString(), tinyFont, B(Color.FromArgb(a, Gold)), new RectangleF(r.X, r.Y + 44, r.Width, 11), centre);
            if (card.Type == CardType.Monster)
                g.DrawString($"{card.Attack}/{card.Defense}", tinyFont, B(Color.FromArgb(a, Ink)), new RectangleF(r.X, r.Bottom - 14, r.Width, 12), centre);
        }
        g.Restore(state);
    }

    void Monster(Graphics g, float x, float y, string name, bool defeated)
    {
        // A plain ellipse stands in for the monster; it is dimmed once defeated.
        g.FillEllipse(B(defeated ? Color.FromArgb(70, 90, 70, 50) : Color.FromArgb(150, 120, 80)), x, y, 120, 150);
        Label(g, name, x + 60, y + 170, bodyFont, Ink);
    }

    void Bag(Graphics g, float x, float y, int cardSlot)
    {
        Label(g, T("Mochila"), x + 130, y - 14, bodyFont, Gold);
        // 18 bag cells in a 6x3 grid.
        for (int i = 0; i < 18; i++)
        {
            // Cell 7 lands at column 1, row 1, which is x + 44, y + 52.
            RectangleF cell = new(x + i % 6 * 44, y + i / 6 * 52, 40, 48);
            Box(g, cell, Color.FromArgb(60, 0, 0, 0), Color.FromArgb(120, Gold), 1);
            if (i == cardSlot) Card(g, cell.X + 4, cell.Y + 2, null, true, false, 1, Color.Empty, 0.52F);
        }
    }

    void Book(Graphics g, float x, float y, int copies, string action)
    {
        Box(g, new RectangleF(x, y, 320, 240), Color.FromArgb(90, 62, 38), Gold, 2);
        g.DrawLine(new Pen(Gold, 2), x + 160, y + 4, x + 160, y + 236);
        Label(g, T("Álbum"), x + 160, y - 14, bodyFont, Gold);
        // Four album slots, two on each side of the spine; the right pair shifts 12 further right.
        // Only the first slot shows a face.
        for (int i = 0; i < 4; i++) Card(g, x + 14 + i * 76 + (i >= 2 ? 12 : 0), y + 60, i == 0 ? CardCatalog.GetById(1001) : null, i != 0, false, 1, Color.Empty, 1.2F);
        Label(g, "×" + copies, x + 60, y + 222, bodyFont, Ink);
        if (action != null) Badge(g, x + 240, y + 200, action, true);
    }

    void Pile(Graphics g, float x, float y, string name, bool lit)
    {
        Box(g, new RectangleF(x, y, CardW, CardH), Color.FromArgb(58, 34, 24), lit ? Gold : Color.FromArgb(80, Gold), lit ? 2 : 1);
        g.DrawString(name, tinyFont, B(lit ? Gold : Muted), new RectangleF(x - 10, y + CardH / 2 - 6, CardW + 20, 12), centre);
    }

    void Life(Graphics g, float x, float y, string name, int value, bool lit)
    {
        Box(g, new RectangleF(x, y, 90, 56), PanelColour, lit ? Gold : Color.FromArgb(110, Gold), lit ? 2 : 1);
        g.DrawString(name, tinyFont, B(Muted), new RectangleF(x, y + 4, 90, 12), centre);
        // Shown LP never goes below 0, and it turns red at or below zero.
        g.DrawString($"{Math.Max(0, value)} LP", headFont, B(value <= 0 ? Bad : Ink), new RectangleF(x, y + 18, 90, 34), centre);
    }

    void Popup(Graphics g, float x, float y, string first, string second)
    {
        Box(g, new RectangleF(x, y, 130, 70), PanelColour, Gold, 1.5F);
        Badge(g, x + 65, y + 18, first, true);
        Badge(g, x + 65, y + 50, second, false);
    }

    void Badge(Graphics g, float cx, float cy, string text, bool lit)
    {
        // A badge is a 110x24 box centred on (cx, cy).
        RectangleF r = new(cx - 55, cy - 12, 110, 24);
        Box(g, r, lit ? Color.FromArgb(120, 84, 36) : Color.FromArgb(48, 38, 30), lit ? Color.White : Gold, 1.5F);
        g.DrawString(text, smallFont, B(Ink), r, centre);
    }

    void Arrow(Graphics g, float x1, float y1, float x2, float y2, Color colour)
    {
        using Pen pen = new(colour, 4) { CustomEndCap = new AdjustableArrowCap(4, 4) };
        g.DrawLine(pen, x1, y1, x2, y2);
    }

    void Link(Graphics g, float x1, float y1, float x2, float y2)
    {
        using Pen pen = new(Blue, 2) { DashStyle = DashStyle.Dot };
        g.DrawLine(pen, x1, y1, x2, y2);
    }

    void Label(Graphics g, string text, float cx, float cy, Font font, Color colour)
    {
        // Empty text draws nothing, which lets the Ready scene pass "" in its last beat.
        if (string.IsNullOrEmpty(text)) return;
        // Text is centred in a 340x40 box around (cx, cy) and cut with an ellipsis when it
        // overflows.
        g.DrawString(text, font, B(colour), new RectangleF(cx - 170, cy - 20, 340, 40), centre);
    }

    #endregion

    /// <summary>A button face: plain, hovered (lighter, white edge) or active (gold fill).</summary>
    void Button(Graphics g, Rectangle r, string text, bool hover, bool active, bool alignLeft)
    {
        // Active wins over hover for the fill colour, while hover alone sets the white edge.
        Color fill = active ? Color.FromArgb(150, 104, 44) : hover ? Color.FromArgb(84, 66, 46) : PanelColour;
        Box(g, r, fill, hover ? Color.White : Color.FromArgb(active ? 255 : 120, Gold), hover || active ? 1.5F : 1);
        RectangleF area = alignLeft ? new RectangleF(r.X + 8, r.Y, r.Width - 10, r.Height) : r;
        // Buttons shorter than 26 px use the small font.
        g.DrawString(text, r.Height < 26 ? smallFont : bodyFont, B(active ? Color.White : Ink), area, alignLeft ? left : centre);
    }

    void Box(Graphics g, RectangleF r, Color fill, Color line, float width)
    {
        // Empty or fully transparent colours skip that pass, so Box can draw an outline only or a
        // fill only.
        if (!fill.IsEmpty && fill.A > 0) g.FillRectangle(B(fill), r);
        if (!line.IsEmpty && line.A > 0) using (Pen pen = new(line, width)) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
    }

    public void Dispose()
    {
        // Releases every font, cached brush and string format this renderer created.
        foreach (Font font in new[] { titleFont, headFont, bodyFont, smallFont, tinyFont }) font.Dispose();
        foreach (SolidBrush brush in brushes.Values) brush.Dispose();
        centre.Dispose(); left.Dispose(); top.Dispose(); right.Dispose();
    }
}
