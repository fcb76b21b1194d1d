using System;
using System.Linq;

namespace GalviVik.Models;

public static class Cabinets
{
    /// <summary>Текущий кабинет: по ActiveCabinetId, иначе по имени из
    /// ActiveCabinet, иначе null.</summary>
    public static Cabinet? Active(AppSettings s)
    {
        // Id takes precedence over the name because names can be renamed or duplicated; a stale Id
        // that matches no cabinet falls through to the name lookup instead of returning null.
        string id = (s.ActiveCabinetId ?? "").Trim();
        if (id.Length > 0)
        {
            // Ids are compared trimmed and case-insensitively, so an Id stored with surrounding
            // spaces or different case still resolves.
            var c = s.Cabinets.FirstOrDefault(c => string.Equals((c.Id ?? "").Trim(), id, StringComparison.OrdinalIgnoreCase));
            if (c != null)
            {
                return c;
            }
        }
        string name = (s.ActiveCabinet ?? "").Trim();
        if (name.Length == 0)
        {
            return null;
        }
        // The name match is not trimmed on the cabinet side, unlike EnsureSettings, so a stored
        // name with stray spaces is not found here.
        return s.Cabinets.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Миграция старых настроек (один набор полей без кабинетов) в
    /// «Основной». Возвращает true, если сделана.</summary>
    public static bool MigrateIfNeeded(AppSettings s)
    {
        if (s.Cabinets.Count > 0)
        {
            return false;
        }
        // Any non-blank active name or the NoActiveCabinet flag means the user has already dealt
        // with cabinets, so an empty list is kept empty rather than recreated.
        if (s.ActiveCabinet.Trim().Length > 0)
        {
            return false;
        }
        if (s.NoActiveCabinet)
        {
            return false;
        }
        var c = Cabinet.FromSettings(s);
        // Settings with nothing filled in produce no "Основной" cabinet, so a fresh install starts
        // with no cabinets.
        if (!c.HasAnyData)
        {
            return false;
        }

        c.Name = "Основной";
        c.Id = NewId();
        s.Cabinets.Add(c);
        // Only the name is set as active; EnsureSettings later resolves ActiveCabinetId from this
        // name.
        s.ActiveCabinet = c.Name;
        return true;
    }

    /// <summary>Имя, которого ещё нет в списке: «Новый кабинет», «… 2», …</summary>
    public static string UniqueName(AppSettings s, string wanted)
    {
        string baseName = (wanted ?? "").Trim();
        if (baseName.Length == 0)
        {
            baseName = "Кабинет";
        }

        string name = baseName;
        int i = 2;
        // Comparison ignores case, so "Кабинет" taken yields "Кабинет 2", then "Кабинет 3", and so
        // on; the loop always ends because each step tries a new suffix.
        while (s.Cabinets.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = baseName + " " + i;
            i++;
        }

        return name;
    }

    /// <summary>Свежий Id нового кабинета.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Выдаёт Id кабинетам, у которых его нет. Возвращает true, если
    /// что-то изменено.</summary>
    public static bool EnsureIds(AppSettings s)
    {
        bool changed = false;
        foreach (var c in s.Cabinets)
        {
            if ((c.Id ?? "").Trim().Length == 0)
            {
                c.Id = NewId();
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>Состояния не-активных кабинетов и ссылка на активный — для
    /// настроек старого формата. Возвращает true, если что-то дополнено.</summary>
    public static bool EnsureSettings(AppSettings s)
    {
        bool changed = false;

        // Нет ActiveCabinetId — находим его по имени активного кабинета.
        if ((s.ActiveCabinetId ?? "").Trim().Length == 0 && (s.ActiveCabinet ?? "").Trim().Length > 0)
        {
            var a = s.Cabinets.FirstOrDefault(c => string.Equals(
                (c.Name ?? "").Trim(), s.ActiveCabinet.Trim(), StringComparison.OrdinalIgnoreCase));
            if (a != null && (a.Id ?? "").Trim().Length > 0)
            {
                s.ActiveCabinetId = a.Id.Trim();
                changed = true;
            }
        }

        var active = Active(s);
        foreach (var c in s.Cabinets)
        {
            if (c.Settings == null)
            {
                c.Settings = new CabinetSettings();
                changed = true;
            }

            if (c.Settings.Captured)
            {
                continue;
            }

            // Активный снимает текущие настройки приложения; остальные
            // помечаются как захваченные с настройками по умолчанию.
            if (ReferenceEquals(c, active))
            {
                c.Settings.CaptureFrom(s);
            }
            else
            {
                c.Settings.Captured = true;
            }

            // Every cabinet that was not yet captured counts as a change, so the caller saves the
            // settings.
            changed = true;
        }

        return changed;
    }
}
