-- Stand-in procedure: the latest header of the user and company with its rows as one XML document
-- (decimals with a point).
select '<EKSPORT><INFO_EKSPORTU><NAZWA>' || replace(replace(f.NAZWA, '&', '&amp;'), '<', '&lt;') || '</NAZWA><NIP>' || f.NIP ||
    '</NIP><DATA_EKSPORTU>' || d.DATA_EKSPORTU || '</DATA_EKSPORTU></INFO_EKSPORTU><DANE_EKSPORTU>' ||
    ifnull((select group_concat('<POZYCJA ID_POZ_DOK_ROZCH="' || p.ID_POZ_DOK_ROZCH ||
        '" MAG_ID_DOKUMENTU_FS="' || p.MAG_ID_DOKUMENTU_FS || '" MAG_ID_DOKUMENTU_FZ="' || p.MAG_ID_DOKUMENTU_FZ ||
        '" MAG_ID_DOKUMENTU_WZ="' || p.MAG_ID_DOKUMENTU_WZ ||
        '" WARTOSC_ROZCH_NETTO_ZAKUP="' || printf('%.2f', p.WARTOSC_ROZCH_NETTO_ZAKUP) ||
        '" STATUS_KOSZTU="' || p.STATUS_KOSZTU || '"/>', '')
        from IMP_KUP_ZAKUP_SPRZEDAZ_INTER p where p.ID_DATY = d.ID_DATY), '') ||
    '</DANE_EKSPORTU></EKSPORT>' as XML
from IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA d join FIRMA f on f.ID_FIRMY = d.ID_FIRMY
where d.ID_DATY = (select max(ID_DATY) from IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA
    where ID_UZYTKOWNIKA = @id_uzytkownika and ID_FIRMY = @id_firmy);
