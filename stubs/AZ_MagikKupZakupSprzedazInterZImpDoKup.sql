-- Stand-in procedure: moves the buffered rows of @id_daty into the cost table, tagged with the
-- company and the source; the message is "upper|lower" for the two-label wait dialog.
insert into KUP_ZAKUP_SPRZEDAZ_INTER (ID_FIRMY, ID_MK_ZRDANYCH, ID_POZ_DOK_ROZCH, MAG_ID_DOKUMENTU_FS, MAG_ID_DOKUMENTU_FZ,
    MAG_ID_DOKUMENTU_WZ, WARTOSC_ROZCH_NETTO_ZAKUP, STATUS_KOSZTU)
    select @id_firmy, @id_mk_zrdanych, ID_POZ_DOK_ROZCH, MAG_ID_DOKUMENTU_FS, MAG_ID_DOKUMENTU_FZ, MAG_ID_DOKUMENTU_WZ,
        WARTOSC_ROZCH_NETTO_ZAKUP, STATUS_KOSZTU
    from IMP_KUP_ZAKUP_SPRZEDAZ_INTER where ID_DATY = @id_daty;
select komunikat('Koszty zakupu|Przeniesiono pozycji: ' || changes(), 1);
delete from IMP_KUP_ZAKUP_SPRZEDAZ_INTER where ID_DATY = @id_daty;
